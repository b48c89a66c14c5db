// File Checkup page: hands selected files to the worker and lists what it found.
(() => {
  const worker = new Worker("/security/file-checkup/worker.bundle.js");
  const table = document.getElementById("results");
  const summary = document.getElementById("summary");
  let checked = 0;
  let mismatches = 0;

  const cell = (row, text, className) => {
    const td = row.insertCell();
    td.textContent = text;
    if (className) td.className = className;
  };

  worker.onmessage = event => {
    const body = table.tBodies[0];
    for (const result of event.data.results) {
      const row = body.insertRow();
      cell(row, result.name);
      if (result.error) {
        cell(row, "Could not read the file: " + result.error, "bad");
        cell(row, "");
        cell(row, "");
        continue;
      }
      checked++;
      if (result.extensionFits === false) mismatches++;
      cell(row, result.label);
      const ext = result.ext ? "." + result.ext : "(none)";
      if (result.extensionFits === null) cell(row, ext + " — not checked");
      else if (result.extensionFits) cell(row, ext + " — fits", "ok");
      else cell(row, ext + " — mismatch", "bad");
      cell(row, result.warning || "", "warning");
    }
    table.hidden = false;
    summary.textContent = `${checked} file(s) checked, ${mismatches} with an extension that does not fit the content.`;
  };

  zentarioFileDrop(files => worker.postMessage({ files }));
})();
