// Evidence Timeline page: keeps the entries, shows them with editable notes and prints the report.
(() => {
  const table = document.getElementById("timeline");
  const summary = document.getElementById("summary");
  const printButton = document.getElementById("btn-print");
  let entries = [];

  function render() {
    const body = table.tBodies[0];
    body.textContent = "";
    entries.forEach((entry, index) => {
      const row = body.insertRow();
      row.insertCell().textContent = index + 1;
      row.insertCell().textContent = zentarioTimeline.formatTime(entry.lastModified);
      row.insertCell().textContent = entry.name;
      row.insertCell().textContent = zentarioFormatSize(entry.size);
      const hash = row.insertCell();
      hash.className = "hash";
      hash.textContent = entry.sha256;
      const note = row.insertCell().appendChild(document.createElement("textarea"));
      note.value = entry.note;
      note.placeholder = "Add a note";
      note.addEventListener("input", () => { entry.note = note.value; });
    });
    table.hidden = printButton.disabled = entries.length === 0;
    summary.textContent = entries.length ? `${entries.length} file(s) on the timeline.` : "";
  }

  zentarioFileDrop(async files => {
    summary.textContent = "Computing SHA-256…";
    try {
      entries = await zentarioTimeline.addToTimeline(entries, files);
    } catch (error) {
      summary.textContent = "Could not read a file: " + error.message;
      return;
    }
    render();
  });

  printButton.addEventListener("click", () => {
    const report = window.open("", "_blank");
    if (!report) return;
    report.document.open();
    report.document.write(zentarioTimeline.reportHtml(entries, Date.now()));
    report.document.close();
    report.focus();
    report.print();
  });
})();
