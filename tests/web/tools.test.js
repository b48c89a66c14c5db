// Offline web tools (src/desk-web): run with `node --test tests/web/`.
const test = require("node:test");
const assert = require("node:assert");
const fs = require("node:fs");
const path = require("node:path");
const zlib = require("node:zlib");

const web = path.join(__dirname, "..", "..", "src", "desk-web");
const checkup = require(path.join(web, "security/file-checkup/worker.bundle.js"));
const scrubber = require(path.join(web, "security/metadata-scrubber/scrubber.js"));
const timeline = require(path.join(web, "tools/evidence-timeline/timeline.js"));

test("file checkup flags a PDF named .jpg and an executable hidden as an image", () => {
  const pdf = checkup.inspect("Extension mismatch.jpg", Buffer.from("%PDF-1.4\n1 0 obj\n"));
  assert.deepStrictEqual([pdf.typeId, pdf.extensionFits, pdf.warning], ["pdf", false, null]);
  const exe = checkup.inspect("holiday.jpg", Buffer.from("MZ\x90\x00", "latin1"));
  assert.strictEqual(exe.extensionFits, false);
  assert.match(exe.warning, /^Executable content hidden under the "\.jpg" extension/);
  // The desktop app relabels the type table with this pattern (LocalToolPane.cs), so every entry must match it.
  const pattern = /\bid: "([a-z0-9]+)", label: "[^"\r\n]*"(?=, expectedExts:)/g;
  const source = fs.readFileSync(path.join(web, "security/file-checkup/worker.bundle.js"), "utf8");
  assert.deepStrictEqual(Array.from(source.matchAll(pattern), m => m[1]), checkup.FILE_TYPES.map(type => type.id));
});

test("metadata scrubber removes PNG text and JPEG EXIF but keeps the pixel data", () => {
  const chunk = (type, data) => {
    const body = Buffer.concat([Buffer.from(type, "latin1"), data]);
    const length = Buffer.alloc(4); length.writeUInt32BE(data.length);
    const crc = Buffer.alloc(4); crc.writeUInt32BE(zlib.crc32(body));
    return Buffer.concat([length, body, crc]);
  };
  const idat = chunk("IDAT", zlib.deflateSync(Buffer.from([0, 255, 0, 0, 0, 0, 255, 0])));
  const png = Buffer.concat([Buffer.from("\x89PNG\r\n\x1a\n", "latin1"),
    chunk("IHDR", Buffer.from([0, 0, 0, 2, 0, 0, 0, 1, 8, 2, 0, 0, 0])),
    chunk("tEXt", Buffer.from("Author\0Morgan")), idat, chunk("IEND", Buffer.alloc(0))]);
  const cleanPng = scrubber.scrub(png);
  assert.deepStrictEqual(cleanPng.found, ["Author: Morgan"]);
  assert.ok(!Buffer.from(cleanPng.cleaned).includes("tEXt"));
  assert.ok(Buffer.from(cleanPng.cleaned).includes(idat));

  const segment = (marker, data) => Buffer.concat([Buffer.from([0xff, marker, (data.length + 2) >> 8, (data.length + 2) & 0xff]), data]);
  const scan = Buffer.concat([segment(0xda, Buffer.from([1, 1, 0, 0, 63, 0])), Buffer.from([0x12, 0xff, 0x00, 0x34, 0xff, 0xd9])]);
  const jpeg = Buffer.concat([Buffer.from([0xff, 0xd8]), segment(0xe0, Buffer.from("JFIF\0\x01\x01\0\0\x01\0\x01\0\0", "latin1")),
    segment(0xe1, Buffer.from("Exif\0\0MM\0\x2a\0\0\0\x08", "latin1")), segment(0xdb, Buffer.alloc(65, 1)), scan]);
  const cleanJpeg = Buffer.from(scrubber.scrub(jpeg).cleaned);
  assert.ok(!cleanJpeg.includes("Exif"));
  assert.ok(cleanJpeg.includes("JFIF"));
  assert.deepStrictEqual(cleanJpeg.subarray(cleanJpeg.length - scan.length), scan);
});

test("evidence timeline orders files by time and hashes them with SHA-256", async () => {
  const files = [new File(["abc"], "later.txt", { lastModified: 2000 }), new File([""], "first.txt", { lastModified: 1000 })];
  const entries = await timeline.addToTimeline([], files);
  assert.deepStrictEqual(entries.map(entry => entry.name), ["first.txt", "later.txt"]);
  assert.strictEqual(entries[1].sha256, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad");
});
