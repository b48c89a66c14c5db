// Metadata Scrubber page: lists the metadata of each file and offers its cleaned copy.
(() => {
  const table = document.getElementById("results");
  const summary = document.getElementById("summary");
  const folderInput = document.getElementById("desktop-folder-files");
  let cleanedCount = 0;

  const cleanName = name => {
    const dot = name.lastIndexOf(".");
    return dot > 0 ? `${name.slice(0, dot)}-clean${name.slice(dot)}` : `${name}-clean`;
  };

  async function addFile(file) {
    const row = table.tBodies[0].insertRow();
    row.insertCell().textContent = file.name;
    const typeCell = row.insertCell();
    const foundCell = row.insertCell();
    const actionCell = row.insertCell();
    table.hidden = false;
    let result;
    try {
      result = zentarioScrubber.scrub(new Uint8Array(await file.arrayBuffer()));
    } catch (error) {
      foundCell.textContent = "Could not read the file: " + error.message;
      foundCell.className = "bad";
      return;
    }
    if (!result.kind) {
      typeCell.textContent = "Unsupported file type";
      return;
    }
    typeCell.textContent = result.label;
    if (!result.found.length) {
      foundCell.textContent = "No metadata found.";
      foundCell.className = "ok";
      return;
    }
    const list = document.createElement("ul");
    list.className = "meta";
    for (const item of result.found) list.appendChild(document.createElement("li")).textContent = item;
    foundCell.appendChild(list);
    const button = actionCell.appendChild(document.createElement("button"));
    button.type = "button";
    button.textContent = "Download cleaned copy";
    button.addEventListener("click", () => zentarioDownload(cleanName(file.name), result.cleaned, result.type));
    cleanedCount++;
  }

  async function addFiles(files) {
    for (const file of files) await addFile(file);
    summary.textContent = `${table.tBodies[0].rows.length} file(s) read, ${cleanedCount} with metadata to remove.`;
  }

  zentarioFileDrop(addFiles);
  // The desktop app fills this input with the supported files of a chosen folder.
  folderInput.addEventListener("change", () => {
    if (folderInput.files.length) addFiles(Array.from(folderInput.files));
    folderInput.value = "";
  });
})();
