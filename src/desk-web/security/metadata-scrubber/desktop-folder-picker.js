// Folder import inside ZentaRio Desk: the "Choose folder" button asks the app for a folder; the
// app puts its supported files into #desktop-folder-files and then reports the skipped count.
(() => {
  const webview = window.chrome && window.chrome.webview;
  if (!webview) return;
  const select = document.getElementById("btn-select");
  const button = document.createElement("button");
  button.type = "button";
  button.className = "secondary";
  button.textContent = "Choose folder";
  button.addEventListener("click", () => webview.postMessage("choose-metadata-folder"));
  select.after(button);
  const status = document.createElement("p");
  status.className = "status";
  status.id = "folder-status";
  document.getElementById("drop-zone").appendChild(status);

  window.zentarioDesktopFolderReady = unsupportedCount => {
    status.textContent = unsupportedCount > 0
      ? `${unsupportedCount} file(s) in the folder were skipped: only JPEG, PNG, WebP and PDF files are supported.`
      : "";
  };
})();
