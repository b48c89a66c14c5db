// File Checkup worker: detects each file's real type from its leading bytes and compares it with
// the file's extension. Loaded as a Web Worker by the page, and by node for the tests.
(function (scope) {
  "use strict";

  // The desktop app rewrites the labels of these entries for its English UI, so every entry
  // keeps the exact form `id: "<id>", label: "<label>", expectedExts: [...]`.
  const FILE_TYPES = [
    { id: "unknown", label: "Unknown binary / plain text", expectedExts: [] },
    { id: "pe", label: "Windows executable (PE/MZ)", expectedExts: ["exe", "dll", "sys", "scr", "cpl", "ocx", "drv", "efi", "mui"], risk: "executable" },
    { id: "elf", label: "Linux executable (ELF)", expectedExts: ["", "so", "o", "ko", "elf", "bin", "axf"], risk: "executable" },
    { id: "macho", label: "macOS executable (Mach-O)", expectedExts: ["", "dylib", "bundle", "o"], risk: "executable" },
    { id: "pdf", label: "PDF document", expectedExts: ["pdf"] },
    { id: "zip", label: "ZIP archive / Office container", expectedExts: ["zip", "docx", "xlsx", "pptx", "docm", "xlsm", "pptm", "odt", "ods", "odp", "jar", "apk", "epub", "xpi", "vsix", "nupkg", "whl", "appx", "msix", "ipa", "kmz", "3mf"] },
    { id: "rar", label: "RAR archive", expectedExts: ["rar"] },
    { id: "7z", label: "7-Zip archive", expectedExts: ["7z"] },
    { id: "gzip", label: "GZIP stream", expectedExts: ["gz", "tgz", "gzip"] },
    { id: "png", label: "PNG image", expectedExts: ["png"] },
    { id: "jpeg", label: "JPEG image", expectedExts: ["jpg", "jpeg", "jpe", "jfif"] },
    { id: "gif", label: "GIF image", expectedExts: ["gif"] },
    { id: "webp", label: "WebP image", expectedExts: ["webp"] },
    { id: "lnk", label: "Windows shortcut (LNK)", expectedExts: ["lnk"], risk: "executable" },
    { id: "ole2", label: "Legacy Office / OLE2 compound document", expectedExts: ["doc", "xls", "ppt", "msi", "msg", "vsd", "pub", "dot", "xlt", "pps"] },
    { id: "mp4", label: "MP4 / MOV media container", expectedExts: ["mp4", "m4v", "m4a", "mov", "3gp", "3g2", "heic", "heif", "avif"] },
    { id: "html", label: "HTML / scripted web page", expectedExts: ["html", "htm", "xhtml", "hta", "mht", "mhtml"], risk: "web page" },
    { id: "svg", label: "SVG vector image (may contain scripts)", expectedExts: ["svg"], risk: "web page" },
    { id: "shebang", label: "Shell / script file", expectedExts: ["", "sh", "bash", "zsh", "py", "pl", "rb", "php", "js"], risk: "script" }
  ];

  const ascii = (bytes, start, length) =>
    String.fromCharCode.apply(null, Array.from(bytes.subarray(start, start + length)));
  const startsWith = (bytes, signature, offset = 0) =>
    signature.every((value, index) => bytes[offset + index] === value);

  function detect(bytes) {
    if (startsWith(bytes, [0x4d, 0x5a])) return "pe";
    if (startsWith(bytes, [0x7f, 0x45, 0x4c, 0x46])) return "elf";
    const magic = ascii(bytes, 0, 4);
    if (["\xfe\xed\xfa\xce", "\xfe\xed\xfa\xcf", "\xce\xfa\xed\xfe", "\xcf\xfa\xed\xfe", "\xca\xfe\xba\xbe"].includes(magic)) return "macho";
    if (magic === "%PDF") return "pdf";
    if (startsWith(bytes, [0x50, 0x4b, 0x03, 0x04]) || startsWith(bytes, [0x50, 0x4b, 0x05, 0x06]) || startsWith(bytes, [0x50, 0x4b, 0x07, 0x08])) return "zip";
    if (ascii(bytes, 0, 6) === "Rar!\x1a\x07") return "rar";
    if (startsWith(bytes, [0x37, 0x7a, 0xbc, 0xaf, 0x27, 0x1c])) return "7z";
    if (startsWith(bytes, [0x1f, 0x8b])) return "gzip";
    if (startsWith(bytes, [0x89, 0x50, 0x4e, 0x47, 0x0d, 0x0a, 0x1a, 0x0a])) return "png";
    if (startsWith(bytes, [0xff, 0xd8, 0xff])) return "jpeg";
    if (ascii(bytes, 0, 6) === "GIF87a" || ascii(bytes, 0, 6) === "GIF89a") return "gif";
    if (magic === "RIFF" && ascii(bytes, 8, 4) === "WEBP") return "webp";
    if (startsWith(bytes, [0x4c, 0x00, 0x00, 0x00, 0x01, 0x14, 0x02, 0x00])) return "lnk";
    if (startsWith(bytes, [0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1])) return "ole2";
    if (ascii(bytes, 4, 4) === "ftyp") return "mp4";
    if (ascii(bytes, 0, 2) === "#!") return "shebang";
    // Text formats: skip a UTF-8 byte order mark and leading white space, then look at the markup.
    const text = ascii(bytes, 0, 1024).replace(/^\xef\xbb\xbf/, "").trimStart().toLowerCase();
    if (/^<(!doctype html|html|head|body|script)[\s>]/.test(text)) return "html";
    if (/^<svg[\s>]/.test(text) || (/^<(\?xml|!doctype svg|!--)/.test(text) && text.includes("<svg"))) return "svg";
    if (/^<\?xml/.test(text) && /<html[\s>]/.test(text)) return "html";
    return "unknown";
  }

  function inspect(name, bytes) {
    const type = FILE_TYPES.find(entry => entry.id === detect(bytes));
    const dot = name.lastIndexOf(".");
    const ext = dot > 0 ? name.slice(dot + 1).toLowerCase() : "";
    // An unknown type cannot be compared with the extension, so its fit stays open (null).
    const extensionFits = type.id === "unknown" ? null : type.expectedExts.includes(ext);
    const warning = type.risk && !extensionFits
      ? `${type.risk[0].toUpperCase()}${type.risk.slice(1)} content hidden under ${ext ? `the ".${ext}" extension` : "a name without an extension"}.`
      : null;
    return { name, typeId: type.id, label: type.label, ext, extensionFits, warning };
  }

  const api = { FILE_TYPES, detect, inspect };
  if (typeof module !== "undefined" && module.exports) module.exports = api;
  if (typeof WorkerGlobalScope !== "undefined" && scope instanceof WorkerGlobalScope) {
    // The page posts { files: File[] }; the answer holds one result per file, in the same order.
    scope.onmessage = async event => {
      const results = [];
      for (const file of event.data.files) {
        try {
          results.push(inspect(file.name, new Uint8Array(await file.slice(0, 1024).arrayBuffer())));
        } catch (error) {
          results.push({ name: file.name, error: String(error && error.message || error) });
        }
      }
      scope.postMessage({ results });
    };
  }
})(typeof self !== "undefined" ? self : globalThis);
