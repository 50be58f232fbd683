// Stand-in for the studio engine, the separate Node.js program that the tray program runs as
// `node dist/studio.js`. It only serves a small studio page on 127.0.0.1:8787.
const http = require('http');

http.createServer((req, res) => {
    res.writeHead(200, { 'Content-Type': 'text/html' });
    res.end('<!DOCTYPE html><html><head><title>IndigoFlow Studio</title></head>'
        + '<body><h1>IndigoFlow Studio</h1></body></html>');
}).listen(8787, '127.0.0.1');
