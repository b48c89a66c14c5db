// Shared file intake for the offline tools: the select button opens the page's file input, and
// files dropped on the drop area go the same way. Each page passes the function that takes them.
function zentarioFileDrop(onFiles) {
  const zone = document.getElementById("drop-zone");
  const input = document.getElementById("file-input");
  document.getElementById("btn-select").addEventListener("click", () => input.click());
  input.addEventListener("change", () => {
    if (input.files.length) onFiles(Array.from(input.files));
    input.value = "";
  });
  zone.addEventListener("dragover", event => {
    event.preventDefault();
    zone.classList.add("dragging");
  });
  zone.addEventListener("dragleave", () => zone.classList.remove("dragging"));
  zone.addEventListener("drop", event => {
    event.preventDefault();
    zone.classList.remove("dragging");
    if (event.dataTransfer.files.length) onFiles(Array.from(event.dataTransfer.files));
  });
}

// Offers bytes as a file download through a temporary blob link.
function zentarioDownload(name, bytes, type) {
  const url = URL.createObjectURL(new Blob([bytes], { type: type || "application/octet-stream" }));
  const link = document.createElement("a");
  link.href = url;
  link.download = name;
  document.body.appendChild(link);
  link.click();
  link.remove();
  setTimeout(() => URL.revokeObjectURL(url), 10000);
}

function zentarioFormatSize(size) {
  if (size < 1024) return size + " B";
  if (size < 1024 * 1024) return (size / 1024).toFixed(1) + " KB";
  return (size / 1024 / 1024).toFixed(1) + " MB";
}
