// Drives the bundled LocalEditor.html in headless Chromium, doing the host's part as MainWindow does:
// window.chrome.webview.postMessage records what the page posts, and the test calls its window functions.
const { test, before, after } = require("node:test");
const assert = require("node:assert");
const path = require("node:path");
const { pathToFileURL } = require("node:url");
const { chromium } = require("playwright-core");

const editorUrl = pathToFileURL(path.join(__dirname, "..", "src", "DorvaTia", "LocalEditor.html")).href;
let browser;

before(async () => {
    browser = await chromium.launch({
        executablePath: "/usr/bin/chromium",
        args: ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update"]
    });
});

after(async () => { await browser?.close(); });

async function openEditor() {
    const page = await browser.newPage();
    await page.addInitScript(() => {
        window.posted = [];
        window.chrome = window.chrome || {};
        window.chrome.webview = { postMessage: (message) => window.posted.push(message) };
    });
    await page.goto(editorUrl);
    return page;
}

const posted = (page) => page.evaluate(() => window.posted);
const status = (page) => page.textContent("#status");
const loadFile = (page, document, fileName) =>
    page.evaluate(([d, f]) => window.dorvaTiaLoadLocalFile(d, f), [document, fileName]);

test("on load the page posts dorvatia-ready with its starting document", async () => {
    const page = await openEditor();
    const [ready] = await posted(page);
    assert.strictEqual(ready.type, "dorvatia-ready");
    assert.ok(Number.isInteger(ready.revision));
    assert.strictEqual(ready.document.title, "Untitled document");
    assert.match(ready.document.contentHtml, /Start writing your document here/);
    await page.close();
});

test("edits to the body and the title post changes with a rising revision", async () => {
    const page = await openEditor();
    await page.focus("#body");
    await page.keyboard.type("Hi");
    await page.fill("#title", "Plans");
    const messages = await posted(page);
    const changes = messages.filter((message) => message.type === "dorvatia-local-change");
    assert.strictEqual(changes.length, 3);
    const revisions = [messages[0], ...changes].map((message) => message.revision);
    revisions.reduce((previous, current) => { assert.ok(current > previous); return current; });
    const last = changes.at(-1).document;
    assert.strictEqual(last.title, "Plans");
    assert.match(last.contentHtml, /Hi/);
    assert.strictEqual(last.contentHtml, await page.innerHTML("#body"));
    await page.close();
});

test("dorvaTiaLoadLocalFile shows the file, returns a newer revision, and edits go above it", async () => {
    const page = await openEditor();
    await page.fill("#title", "Draft");
    const before = (await posted(page)).at(-1).revision;
    const revision = await loadFile(page, { title: "Report", contentHtml: "<p>Loaded text</p>" }, "report.vibedoc");
    assert.strictEqual(typeof revision, "number");
    assert.ok(revision > before);
    assert.strictEqual(await page.inputValue("#title"), "Report");
    assert.strictEqual(await page.innerHTML("#body"), "<p>Loaded text</p>");
    assert.match(await status(page), /report\.vibedoc/);
    assert.strictEqual((await posted(page)).length, 2, "loading a file posts no change");
    await page.fill("#title", "Report 2");
    assert.ok((await posted(page)).at(-1).revision > revision);
    await page.close();
});

test("dorvaTiaNotify shows saves of the current revision only, and errors", async () => {
    const page = await openEditor();
    const revision = await loadFile(page, { title: "Notes", contentHtml: "<p>a</p>" }, "notes.vibedoc");
    await page.evaluate((r) => window.dorvaTiaNotify({ type: "saved", revision: r, location: "Local draft" }), revision);
    assert.match(await status(page), /Local draft/);
    await page.fill("#title", "Notes 2");
    await page.evaluate((r) => window.dorvaTiaNotify({ type: "saved", revision: r, location: "notes.vibedoc" }), revision);
    assert.doesNotMatch(await status(page), /notes\.vibedoc/);
    await page.evaluate(() => window.dorvaTiaNotify({ type: "error", message: "Local save failed: disk full" }));
    assert.strictEqual(await status(page), "Local save failed: disk full");
    await page.close();
});

test("each button posts its own type", async () => {
    const page = await openEditor();
    const buttons = { "New": "dorvatia-new-local", "Open": "dorvatia-open-local", "Save": "dorvatia-save-local",
        "Save a copy": "dorvatia-save-as", "Upload online": "dorvatia-upload-request",
        "Online workspace": "dorvatia-online-workspace" };
    for (const name of Object.keys(buttons)) await page.getByRole("button", { name, exact: true }).click();
    assert.deepStrictEqual((await posted(page)).slice(1), Object.values(buttons).map((type) => ({ type })));
    await page.close();
});
