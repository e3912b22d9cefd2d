// The add-on's back-office client in headless Chromium against the started example site.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { chromium } = require('playwright-core');

const example = path.join(__dirname, '../../example');
const root = fs.mkdtempSync(path.join(os.tmpdir(), 'exporter-e2e-'));
let site, browser, page;

before(async () => {
    fs.cpSync(example, root, { recursive: true, filter: (source) => !/[\\/](bin|obj|TEMP)$/.test(source) });
    site = spawn('dotnet', [path.join(example, 'bin/Debug/net8.0/Example.dll'), '--contentRoot', root, '--urls', 'http://127.0.0.1:0']);
    const url = await new Promise((resolve, reject) => {
        site.stdout.on('data', (data) => { const found = /Now listening on: (\S+)/.exec(data); if (found) resolve(found[1]); });
        site.on('exit', reject);
    });
    browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync'],
    });
    page = await browser.newPage({ acceptDownloads: true });
    await page.goto(url + '/umbraco');
    await page.fill('[name=username]', 'admin@example.com');
    await page.fill('[name=password]', 'exporter-example');
    await page.click('button[type=submit]');
});

after(async () => {
    await browser?.close();
    site?.kill();
    fs.rmSync(root, { recursive: true, force: true });
});

async function menu(node, item) {
    await page.click(`[title="Actions for ${node}"]`);
    await page.click(`.bo-menu button:text-is("${item}")`);
}

async function exportFromDialog(name) {
    const download = page.waitForEvent('download');
    await page.click('.bo-dialog button:text-is("Export")');
    assert.equal((await download).suggestedFilename(), name);
    await (await download).saveAs(path.join(root, name));
    assert.equal(fs.readFileSync(path.join(root, name)).subarray(0, 2).toString(), 'PK');
    await page.click('.bo-dialog button:text-is("Close")');
}

test('exports a content node from its menu', async () => {
    await menu('content', 'Export');
    await exportFromDialog('content.usync');
});

test('exports a document type folder', async () => {
    await page.click('.bo-node:text-is("documentTypes")');
    await menu('Pages', 'Export folder');
    await exportFromDialog('Pages.usync');
});

test('imports a pack, showing the report and then the results', async () => {
    await menu('documentTypes', 'Import a sync pack');
    await page.setInputFiles('#usync-pack-file', path.join(root, 'content.usync'));
    await page.click('.bo-editor button:text-is("Upload and report")');
    await page.waitForSelector('.usync-actions :text("NoChange")');
    await page.click('.bo-editor button:text-is("Import")');
    await page.waitForSelector('.usync-done:text("Import complete")');
    assert.match(await page.textContent('.usync-actions'), /Home\s*document/);
    await page.click('.bo-editor button:text-is("Close")');
});

test('shows the Exporter node disabled', async () => {
    await page.click('.bo-node:text-is("uSync")');
    await page.click('.bo-node:text-is("Exporter")');
    assert.match(await page.getAttribute('.bo-node:text-is("Exporter")', 'class'), /bo-disabled/);
    assert.equal(await page.locator('.bo-main').count(), 0);
});
