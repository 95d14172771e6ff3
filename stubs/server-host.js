// Stand-in for the product's Node.js web server (src\server-host.js), which is not among these
// sources: serves 127.0.0.1:4000 with GET /api/health and a small page, and writes the status file
// that the server launcher's --task check reads. SIGTERM ends it cleanly (exit code 0).
'use strict';
const fs = require('fs');
const http = require('http');
const path = require('path');

const port = 4000;
const page = '<!DOCTYPE html><html><head><meta charset="utf-8"><title>校园餐管</title></head>' +
  '<body><h1>校园餐管</h1><p>数据服务已启动。</p></body></html>';

const server = http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ ok: true }));
  } else if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(page);
  } else {
    res.writeHead(404, { 'Content-Type': 'text/plain' });
    res.end('not found');
  }
});

server.listen(port, '127.0.0.1', () => {
  const dir = path.join(process.env.ProgramData || '/usr/share', 'CampusMeal');
  fs.mkdirSync(dir, { recursive: true });
  fs.writeFileSync(path.join(dir, 'server-status.json'), JSON.stringify({ pid: process.pid, port }));
  console.log('CampusMeal server listening on http://127.0.0.1:' + port + '/');
});

process.on('SIGTERM', () => server.close(() => process.exit(0)));
