// Metadata Scrubber logic: finds the metadata of JPEG, PNG, WebP and PDF files and builds a copy
// without it, leaving the image or document data as it was. Used by the page and by node tests.
(function (scope) {
  "use strict";

  const ascii = (bytes, start, length) => {
    let text = "";
    const end = Math.min(bytes.length, start + length);
    for (let i = start; i < end; i += 0x8000)
      text += String.fromCharCode.apply(null, bytes.subarray(i, Math.min(end, i + 0x8000)));
    return text;
  };
  const utf8 = bytes => new TextDecoder().decode(bytes);
  const u16be = (b, i) => (b[i] << 8) | b[i + 1];
  const u32be = (b, i) => ((b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]) >>> 0;
  const u32le = (b, i) => (b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24)) >>> 0;
  const concat = parts => {
    const output = new Uint8Array(parts.reduce((sum, part) => sum + part.length, 0));
    let offset = 0;
    for (const part of parts) { output.set(part, offset); offset += part.length; }
    return output;
  };

  // JPEG: APP1 segments (EXIF, XMP) and COM segments are metadata. Everything from the start of
  // scan on is image data and is copied as is.
  function scrubJpeg(b) {
    const found = [];
    const kept = [b.subarray(0, 2)];
    let pos = 2;
    while (pos < b.length) {
      if (b[pos] !== 0xff || pos + 1 >= b.length) throw new Error("The JPEG segment structure is damaged.");
      const marker = b[pos + 1];
      if (marker === 0xff) { pos++; continue; }
      if (marker === 0xda || marker === 0xd9) { kept.push(b.subarray(pos)); break; }
      if (marker === 0x01 || (marker >= 0xd0 && marker <= 0xd7)) { kept.push(b.subarray(pos, pos + 2)); pos += 2; continue; }
      const end = pos + 2 + u16be(b, pos + 2);
      if (end > b.length) throw new Error("The JPEG segment structure is damaged.");
      const data = b.subarray(pos + 4, end);
      if (marker === 0xe1) {
        const head = ascii(data, 0, 40);
        if (head.startsWith("Exif\0")) found.push(`EXIF data (${data.length} bytes)`);
        else if (head.startsWith("http://ns.adobe.com/xap/1.0/\0")) found.push(`XMP data (${data.length} bytes)`);
        else if (head.startsWith("http://ns.adobe.com/xmp/extension/\0")) found.push(`Extended XMP data (${data.length} bytes)`);
        else found.push(`APP1 data (${data.length} bytes)`);
      } else if (marker === 0xfe) {
        found.push(`Comment: ${utf8(data)}`);
      } else {
        kept.push(b.subarray(pos, end));
      }
      pos = end;
    }
    return { found, cleaned: concat(kept) };
  }

  // PNG: text, time and EXIF chunks are metadata; every other chunk is copied with its CRC.
  const PNG_METADATA = ["tEXt", "zTXt", "iTXt", "tIME", "eXIf"];
  function describePngChunk(type, data) {
    const zero = data.indexOf(0);
    const keyword = ascii(data, 0, zero < 0 ? data.length : zero);
    if (type === "tEXt") return `${keyword}: ${ascii(data, zero + 1, data.length)}`;
    if (type === "zTXt") return `${keyword}: (compressed text)`;
    if (type === "iTXt") {
      let at = zero + 3;
      at = data.indexOf(0, at) + 1;
      at = data.indexOf(0, at) + 1;
      return data[zero + 1] ? `${keyword}: (compressed text)` : `${keyword}: ${utf8(data.subarray(at))}`;
    }
    if (type === "tIME") {
      const pad = value => String(value).padStart(2, "0");
      return `Last modified: ${u16be(data, 0)}-${pad(data[2])}-${pad(data[3])} ${pad(data[4])}:${pad(data[5])}:${pad(data[6])}`;
    }
    return `EXIF data (${data.length} bytes)`;
  }
  function scrubPng(b) {
    const found = [];
    const kept = [b.subarray(0, 8)];
    let pos = 8;
    while (pos + 12 <= b.length) {
      const type = ascii(b, pos + 4, 4);
      const end = pos + 12 + u32be(b, pos);
      if (end > b.length) throw new Error("The PNG chunk structure is damaged.");
      if (PNG_METADATA.includes(type)) found.push(describePngChunk(type, b.subarray(pos + 8, end - 4)));
      else kept.push(b.subarray(pos, end));
      pos = end;
      if (type === "IEND") break;
    }
    return { found, cleaned: concat(kept) };
  }

  // WebP: the EXIF and XMP chunks are dropped, their flags in the VP8X header are cleared, and
  // the RIFF size is set to the new length.
  function scrubWebp(b) {
    const found = [];
    const kept = [];
    let pos = 12;
    while (pos + 8 <= b.length) {
      const type = ascii(b, pos, 4);
      const size = u32le(b, pos + 4);
      const end = Math.min(b.length, pos + 8 + size + (size & 1));
      if (type === "EXIF" || type === "XMP ") {
        found.push(`${type.trim()} data (${size} bytes)`);
      } else if (type === "VP8X") {
        const chunk = b.slice(pos, end);
        chunk[8] &= ~0x0c;
        kept.push(chunk);
      } else {
        kept.push(b.subarray(pos, end));
      }
      pos = end;
    }
    const header = b.slice(0, 12);
    const size = kept.reduce((sum, part) => sum + part.length, 4);
    new DataView(header.buffer).setUint32(4, size, true);
    return { found, cleaned: concat([header, ...kept]) };
  }

  // PDF: the Info dictionaries named by the trailers are emptied and the XMP streams named by
  // /Metadata are blanked, both with spaces of the same length, so every byte offset and the
  // cross-reference table stay valid and the pages are untouched.
  function pdfString(raw) {
    let bytes;
    if (raw.startsWith("<")) {
      const hex = raw.slice(1, -1).replace(/\s/g, "");
      bytes = Array.from({ length: hex.length >> 1 }, (_, i) => parseInt(hex.substr(i * 2, 2), 16));
    } else {
      const escapes = { n: "\n", r: "\r", t: "\t", b: "\b", f: "\f" };
      const text = raw.slice(1, -1).replace(/\\([0-7]{1,3}|[\s\S])/g, (_, c) =>
        /[0-7]/.test(c) ? String.fromCharCode(parseInt(c, 8)) : escapes[c] ?? c);
      bytes = Array.from(text, c => c.charCodeAt(0) & 0xff);
    }
    if (bytes[0] === 0xfe && bytes[1] === 0xff) return new TextDecoder("utf-16be").decode(new Uint8Array(bytes.slice(2)));
    return String.fromCharCode(...bytes);
  }
  function pdfObjects(text, ref) {
    const [number, generation] = ref.split(" ");
    const objects = [];
    const pattern = new RegExp(`(?<!\\d)${number}\\s+${generation}\\s+obj\\b`, "g");
    for (let match; (match = pattern.exec(text));) {
      const end = text.indexOf("endobj", pattern.lastIndex);
      if (end >= 0) objects.push({ start: pattern.lastIndex, end });
    }
    return objects;
  }
  function scrubPdf(b) {
    const text = ascii(b, 0, b.length);
    const cleaned = b.slice();
    const blank = (start, end) => cleaned.fill(0x20, start, end);
    const found = [];
    const refs = pattern => new Set(Array.from(text.matchAll(pattern), match => `${match[1]} ${match[2]}`));
    for (const ref of refs(/\/Info\s+(\d+)\s+(\d+)\s+R/g)) {
      for (const object of pdfObjects(text, ref)) {
        const open = text.indexOf("<<", object.start);
        const close = text.lastIndexOf(">>", object.end);
        if (open < 0 || close < open) continue;
        const body = text.slice(open + 2, close);
        for (const entry of body.matchAll(/\/(\w+)\s*(\((?:\\[\s\S]|[^\\)])*\)|<[0-9A-Fa-f\s]*>)/g))
          found.push(`${entry[1]}: ${pdfString(entry[2])}`);
        if (body.trim()) blank(open + 2, close);
      }
    }
    const metadata = /\/Metadata\s+(\d+)\s+(\d+)\s+R/g;
    for (const ref of refs(metadata)) {
      for (const object of pdfObjects(text, ref)) {
        const stream = /stream\r?\n/g;
        stream.lastIndex = object.start;
        const data = stream.exec(text);
        const end = text.lastIndexOf("endstream", object.end);
        if (!data || data.index > object.end || end < stream.lastIndex) continue;
        found.push(`XMP metadata stream (${end - stream.lastIndex} bytes)`);
        blank(stream.lastIndex, end);
      }
    }
    for (const match of text.matchAll(metadata)) blank(match.index, match.index + match[0].length);
    return { found, cleaned };
  }

  const KINDS = {
    jpeg: { label: "JPEG image", type: "image/jpeg", test: b => b[0] === 0xff && b[1] === 0xd8 && b[2] === 0xff, scrub: scrubJpeg },
    png: { label: "PNG image", type: "image/png", test: b => ascii(b, 0, 8) === "\x89PNG\r\n\x1a\n", scrub: scrubPng },
    webp: { label: "WebP image", type: "image/webp", test: b => ascii(b, 0, 4) === "RIFF" && ascii(b, 8, 4) === "WEBP", scrub: scrubWebp },
    pdf: { label: "PDF document", type: "application/pdf", test: b => ascii(b, 0, 5) === "%PDF-", scrub: scrubPdf }
  };

  // Returns { kind, label, type, found: [text], cleaned: Uint8Array }, or { kind: null } for a
  // file that is none of the four supported formats.
  function scrub(bytes) {
    // A plain Uint8Array view, so that slice() copies even when node passes a Buffer.
    bytes = new Uint8Array(bytes.buffer, bytes.byteOffset, bytes.byteLength);
    for (const [kind, format] of Object.entries(KINDS)) {
      if (format.test(bytes)) return { kind, label: format.label, type: format.type, ...format.scrub(bytes) };
    }
    return { kind: null };
  }

  const api = { scrub };
  scope.zentarioScrubber = api;
  if (typeof module !== "undefined" && module.exports) module.exports = api;
})(typeof self !== "undefined" ? self : globalThis);
