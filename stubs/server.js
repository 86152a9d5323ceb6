// Stand-in for the hosts this machine lacks, written for this project (not the real services):
// the BelreRix product site (www./m.belrerix.com), the Gemini web app (gemini.google.com/app)
// and Gemini's image host (lh3.googleusercontent.com). One HTTPS server on 127.0.0.1:443 answers
// for all of them by the Host header; stubs/start maps the names here and makes the certificate.
// Node only, no npm packages.
'use strict';
const fs = require('fs');
const https = require('https');
const path = require('path');
const crypto = require('crypto');

const site = path.join(__dirname, 'site');
// The certificate stubs/start made, in the folder it passes.
const state = process.argv[2];
const products = {
  '/products/atlas-a1': 'atlas-a1.html',
  '/products/mini-m1': 'mini-m1.html'
};
const pictures = {
  '/images/atlas-a1.png': 'atlas-a1.png',
  '/images/mini-m1.png': 'mini-m1.png'
};
// Banners the Gemini stand-in page has drawn, kept in memory and served by the image host.
const banners = new Map();

function send(res, status, type, body, headers) {
  res.writeHead(status, Object.assign({ 'Content-Type': type, 'Cache-Control': 'no-store' }, headers || {}));
  res.end(body);
}

function notFound(res) {
  send(res, 404, 'text/plain; charset=utf-8', 'Not found');
}

function belrerix(req, res, route) {
  if (products[route]) {
    return send(res, 200, 'text/html; charset=utf-8', fs.readFileSync(path.join(site, products[route])));
  }
  if (pictures[route]) {
    return send(res, 200, 'image/png', fs.readFileSync(path.join(site, pictures[route])));
  }
  notFound(res);
}

function gemini(req, res, route) {
  if (req.method === 'GET' && (route === '/app' || route.indexOf('/app/') === 0)) {
    return send(res, 200, 'text/html; charset=utf-8', fs.readFileSync(path.join(__dirname, 'gemini.html')));
  }
  if (req.method === 'POST' && route === '/_stub/banners') {
    const chunks = [];
    req.on('data', chunk => chunks.push(chunk));
    req.on('end', () => {
      const id = crypto.randomBytes(12).toString('hex');
      banners.set(id, Buffer.concat(chunks));
      send(res, 200, 'application/json', JSON.stringify({ src: 'https://lh3.googleusercontent.com/gg-dl/' + id }));
    });
    return;
  }
  notFound(res);
}

function imageHost(req, res, route) {
  const match = /^\/gg-dl\/([0-9a-f]+)$/.exec(route);
  if (!match || !banners.has(match[1])) {
    return notFound(res);
  }
  // The page draws these into a canvas and may fetch them with credentials, so CORS names its origin.
  send(res, 200, 'image/png', banners.get(match[1]), {
    'Access-Control-Allow-Origin': 'https://gemini.google.com',
    'Access-Control-Allow-Credentials': 'true'
  });
}

const hosts = {
  'www.belrerix.com': belrerix,
  'm.belrerix.com': belrerix,
  'gemini.google.com': gemini,
  'lh3.googleusercontent.com': imageHost
};

const server = https.createServer({
  key: fs.readFileSync(path.join(state, 'server.key')),
  cert: fs.readFileSync(path.join(state, 'server.pem'))
}, (req, res) => {
  const host = String(req.headers.host || '').replace(/:\d+$/, '').toLowerCase();
  const route = decodeURIComponent(req.url.split('?')[0]);
  const handler = hosts[host];
  if (!handler) {
    return notFound(res);
  }
  handler(req, res, route);
});

server.listen(443, '127.0.0.1', () => {
  console.log('stand-in server listening on 127.0.0.1:' + server.address().port);
});
