// Stand-in for the bundled wx-connector.cjs, the connector host that can't be had here.
// It serves only what the launcher calls: GET /wx/info, POST /admin/api/exit and the admin page
// at GET /, on 127.0.0.1 and the port the launcher resolves (data/config.json, data/port.txt, 4098).
"use strict";
const crypto = require("crypto");
const fs = require("fs");
const http = require("http");
const os = require("os");
const path = require("path");

const dataDir = path.join(__dirname, "data");

function readConfig() {
  try { return JSON.parse(fs.readFileSync(path.join(dataDir, "config.json"), "utf8")); } catch (e) { return {}; }
}

function validPort(p) {
  return Number.isInteger(p) && p > 0 && p < 65536 ? p : 0;
}

function resolvePort(cfg) {
  let txt = NaN;
  try { txt = Number(fs.readFileSync(path.join(dataDir, "port.txt"), "utf8").trim()); } catch (e) { }
  return validPort(cfg.port) || validPort(txt) || 4098;
}

// The machine id the launcher compares: %APPDATA%/怪兽CODE/machine.json (~/.config under Mono).
function machineId() {
  const dir = path.join(process.env.APPDATA || process.env.XDG_CONFIG_HOME || path.join(os.homedir(), ".config"), "怪兽CODE");
  const file = path.join(dir, "machine.json");
  try {
    const mid = JSON.parse(fs.readFileSync(file, "utf8")).mid;
    if (mid) return String(mid);
  } catch (e) { }
  const mid = crypto.randomUUID();
  fs.mkdirSync(dir, { recursive: true });
  fs.writeFileSync(file, JSON.stringify({ mid: mid }));
  return mid;
}

function info() {
  const cfg = readConfig();
  const mid = machineId();
  const pub = crypto.createHash("sha256").update(String(cfg.key || "") + "\n" + mid).digest("hex").slice(0, 16);
  return { pub: pub, mid: mid, name: os.userInfo().username + "@" + os.hostname() };
}

const port = resolvePort(readConfig());

function send(res, status, type, body) {
  res.writeHead(status, { "Content-Type": type + "; charset=utf-8" });
  res.end(body);
}

function escapeHtml(s) {
  return s.replace(/[&<>"]/g, (c) => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;" })[c]);
}

const server = http.createServer((req, res) => {
  const url = req.url.split("?")[0];
  if (req.method === "GET" && url === "/wx/info") return send(res, 200, "application/json", JSON.stringify(info()));
  if (req.method === "GET" && url === "/") {
    return send(res, 200, "text/html", "<!doctype html><meta charset=utf-8><title>怪兽CODE</title><h1>怪兽CODE 管理页</h1><p>端口 " + port + "</p><p>名称 " + escapeHtml(info().name) + "</p>");
  }
  if (req.method === "POST" && url === "/admin/api/exit") {
    let body = "";
    req.on("data", (d) => { body += d; });
    req.on("end", () => {
      let confirm = false;
      try { confirm = JSON.parse(body).confirm === true; } catch (e) { }
      if (!confirm) return send(res, 400, "application/json", JSON.stringify({ error: "confirm required" }));
      res.on("finish", () => process.exit(0));
      send(res, 200, "application/json", JSON.stringify({ ok: true }));
    });
    return;
  }
  send(res, 404, "text/plain", "not found");
});

server.on("error", (e) => {
  console.error("wx-connector: 127.0.0.1:" + port + " " + e.code);
  process.exit(1);
});
server.listen(port, "127.0.0.1", () => console.log("wx-connector listening on 127.0.0.1:" + port));
