// Evidence Timeline logic: turns files into entries ordered by last-modified time, each with its
// SHA-256, and writes the printable report. Used by the page and by node tests.
(function (scope) {
  "use strict";

  async function sha256Hex(bytes) {
    const digest = new Uint8Array(await scope.crypto.subtle.digest("SHA-256", bytes));
    return Array.from(digest, value => value.toString(16).padStart(2, "0")).join("");
  }

  // Accepts File objects (name, size, lastModified, arrayBuffer()) and returns new entries
  // merged into `existing`, oldest first; equal times keep name order.
  async function addToTimeline(existing, files) {
    const entries = existing.slice();
    for (const file of files) {
      entries.push({
        name: file.name,
        size: file.size,
        lastModified: file.lastModified,
        sha256: await sha256Hex(await file.arrayBuffer()),
        note: ""
      });
    }
    return entries.sort((a, b) => a.lastModified - b.lastModified || a.name.localeCompare(b.name));
  }

  const escapeHtml = text => String(text).replace(/[&<>"']/g, c =>
    ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;", "'": "&#39;" })[c]);
  const formatTime = time => new Date(time).toISOString().replace("T", " ").replace(/\.\d+Z$/, " UTC");

  function reportHtml(entries, createdAt) {
    const rows = entries.map((entry, index) => `<tr><td>${index + 1}</td><td>${formatTime(entry.lastModified)}</td>` +
      `<td>${escapeHtml(entry.name)}</td><td>${entry.size} bytes</td><td class="hash">${entry.sha256}</td>` +
      `<td>${escapeHtml(entry.note).replace(/\n/g, "<br>")}</td></tr>`).join("");
    return `<!DOCTYPE html><html><head><meta charset="utf-8"><title>Evidence timeline</title><style>` +
      `body{font:12px sans-serif;color:#111}table{width:100%;border-collapse:collapse}` +
      `th,td{border:1px solid #999;padding:4px;text-align:left;vertical-align:top}.hash{font-family:monospace;word-break:break-all}` +
      `</style></head><body><h1>Evidence timeline</h1><p>Created ${formatTime(createdAt)}. ${entries.length} file(s), ordered by last-modified time.</p>` +
      `<table><thead><tr><th>#</th><th>Last modified</th><th>File</th><th>Size</th><th>SHA-256</th><th>Note</th></tr></thead>` +
      `<tbody>${rows}</tbody></table></body></html>`;
  }

  const api = { sha256Hex, addToTimeline, reportHtml, formatTime };
  scope.zentarioTimeline = api;
  if (typeof module !== "undefined" && module.exports) module.exports = api;
})(typeof self !== "undefined" ? self : globalThis);
