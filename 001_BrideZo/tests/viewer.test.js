// The rotator's web output in a real browser: an output folder in the form EmitDHTML writes
// (rotator.html, settings.xml, images/NN.jpg, js/ as CopyDHTML copies it), served on loopback and
// opened in headless Chromium. Run by .ci/run with node's test runner after the build.
const { test, before, after } = require("node:test");
const assert = require("node:assert");
const fs = require("fs");
const http = require("http");
const os = require("os");
const path = require("path");
const { chromium } = require(process.env.PLAYWRIGHT_CORE || "playwright-core");

const viewer = path.join(__dirname, "..", "bin", "Debug", "net10.0-windows", "OutputFiles", "360Viewer");
const page = (script) => "<!DOCTYPE html><html><head>" +
    ["libraries/jquery.js", "libraries/jquery.mobile.vmouse.js", "libraries/jquery.mousewheel.min.js", "buttons.js", script]
        .map((src) => `<script type="text/javascript" src="js/${src}"></script>`).join("") +
    "<script type=\"text/javascript\">jQuery(document).ready(function($) {window.expo = new Expo360({xml:\"settings.xml\", where:\"#viewer\"});});</script>" +
    "</head><body><div id=\"viewer\" style=\"position:relative;\"></div></body></html>";

let server, browser, out;

before(async () => {
    out = fs.mkdtempSync(path.join(os.tmpdir(), "bridezo-viewer-"));
    fs.cpSync(viewer, path.join(out, "js"), { recursive: true });
    fs.mkdirSync(path.join(out, "images"));
    const settings = fs.readFileSync(path.join(__dirname, "viewer-settings.xml"), "utf8");
    fs.writeFileSync(path.join(out, "settings.xml"), settings);
    fs.writeFileSync(path.join(out, "rotator.html"), page("Expo360-1.js"));
    fs.writeFileSync(path.join(out, "pan.xml"), settings.replace("<continuous_mode>true", "<continuous_mode>false"));
    server = http.createServer((req, res) => {
        const file = path.join(out, decodeURIComponent(new URL(req.url, "http://x").pathname));
        fs.readFile(file, (error, data) => { res.writeHead(error ? 404 : 200); res.end(data); });
    });
    await new Promise((resolve) => server.listen(0, "127.0.0.1", resolve));
    browser = await chromium.launch({ executablePath: "/usr/bin/chromium", args: ["--no-sandbox", "--disable-gpu",
        "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run"] });
    // Eight numbered frames, drawn by the browser itself as JPEG.
    const maker = await browser.newPage();
    for (let i = 1; i <= 8; i++) {
        const data = await maker.evaluate((n) => {
            const c = document.createElement("canvas"); c.width = 400; c.height = 300;
            const g = c.getContext("2d"); g.fillStyle = `hsl(${n * 45},70%,50%)`; g.fillRect(0, 0, 400, 300);
            return c.toDataURL("image/jpeg");
        }, i);
        fs.writeFileSync(path.join(out, "images", String(i).padStart(2, "0") + ".jpg"), Buffer.from(data.split(",")[1], "base64"));
    }
});

after(async () => {
    await browser?.close();
    server?.close();
    fs.rmSync(out, { recursive: true, force: true });
});

async function open(xml) {
    const tab = await browser.newPage();
    const errors = [];
    tab.on("pageerror", (e) => errors.push(e.message));
    await tab.goto(`http://127.0.0.1:${server.address().port}/rotator.html`);
    if (xml) await tab.evaluate((x) => { $("#viewer").empty(); window.expo = new Expo360({ xml: x, where: "#viewer" }); }, xml);
    await tab.waitForFunction(() => document.querySelectorAll("#viewer img").length === 8 && !document.querySelector(".expo360-loading"));
    tab.shown = () => tab.evaluate(() => [...document.querySelectorAll("#viewer img")].findIndex((i) => i.style.display !== "none"));
    tab.errors = errors;
    return tab;
}

async function drag(tab, from, by) {
    const box = await tab.locator("#viewer > div").first().boundingBox();
    await tab.mouse.move(box.x + from, box.y + 100);
    await tab.mouse.down();
    for (let i = 1; i <= 10; i++) await tab.mouse.move(box.x + from + (by * i) / 10, box.y + 100);
    await tab.mouse.up();
    await tab.waitForTimeout(1500);
}

test("the viewer shows frame 1, turns by drag, goTo, the toolbar and autoplay", async () => {
    const tab = await open();
    assert.strictEqual(await tab.shown(), 0);
    await drag(tab, 300, -150);
    assert.notStrictEqual(await tab.shown(), 0);
    await tab.evaluate(() => expo.goTo(5));
    assert.strictEqual(await tab.shown(), 5);
    await tab.click(".expo360-right");
    await tab.waitForTimeout(800);
    assert.strictEqual(await tab.shown(), 6);
    await tab.click(".expo360-autoplay");
    const seen = new Set();
    for (let i = 0; i < 25; i++) { seen.add(await tab.shown()); await tab.waitForTimeout(60); }
    assert.strictEqual(seen.size, 8);
    assert.deepStrictEqual(tab.errors, []);
});

test("a hotspot of the current frame shows its tooltip", async () => {
    const tab = await open();
    await tab.hover(".expo360-hotspot");
    await tab.waitForTimeout(300);
    const tip = await tab.evaluate(() => { const t = document.querySelector(".expo360-tooltip"); return [t.style.display, t.textContent]; });
    assert.deepStrictEqual(tip, ["", "Front logo"]);
    await tab.evaluate(() => expo.goTo(3));
    assert.strictEqual(await tab.locator(".expo360-hotspot").count(), 0);
});

test("without continuous mode a drag stops at the ends, and the wheel zooms up to maxZoom", async () => {
    const tab = await open("pan.xml");
    await drag(tab, 50, 300);
    assert.strictEqual(await tab.shown(), 0);
    await tab.evaluate(() => expo.goTo(7));
    await drag(tab, 350, -300);
    assert.strictEqual(await tab.shown(), 7);
    const box = await tab.locator("#viewer > div").first().boundingBox();
    await tab.mouse.move(box.x + 200, box.y + 150);
    for (let i = 0; i < 10; i++) await tab.mouse.wheel(0, -300);
    await tab.waitForTimeout(200);
    assert.strictEqual(await tab.evaluate(() => expo.zoom), 1.75);
});
