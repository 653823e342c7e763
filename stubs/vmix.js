// Stands in for vMix, which cannot be had here: only its HTTP API as the tally pollers read it.
//   node stubs/vmix.js [--port 8088] [--active 1] [--preview 2]
// GET /api answers the program (<active>) and preview inputs; /api?Function=PreviewInput&Input=N
// puts input N on preview and /api?Function=Cut swaps preview and program.
const http = require('http');

const args = process.argv.slice(2);
const valueOf = (flag, fallback) => {
  const i = args.indexOf(flag);
  return i >= 0 ? Number(args[i + 1]) : fallback;
};
const port = valueOf('--port', 8088);
let active = valueOf('--active', 1);
let preview = valueOf('--preview', 2);

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  if (url.pathname !== '/api' && url.pathname !== '/api/') {
    res.writeHead(404).end();
    return;
  }
  const fn = url.searchParams.get('Function');
  if (fn === 'PreviewInput') {
    preview = Number(url.searchParams.get('Input'));
  } else if (fn === 'Cut') {
    [active, preview] = [preview, active];
  } else if (fn) {
    res.writeHead(400, { 'Content-Type': 'text/plain' }).end(`Function ${fn} not supported`);
    return;
  }
  if (fn) {
    console.log(`programa ${active}, preview ${preview}`);
    res.writeHead(200, { 'Content-Type': 'text/plain' }).end('Function completed successfully.');
    return;
  }
  res.writeHead(200, { 'Content-Type': 'text/xml' })
    .end(`<vmix><version>stand-in</version><active>${active}</active><preview>${preview}</preview></vmix>`);
});

server.listen(port, '127.0.0.1', () => {
  console.log(`vmix escuchando en http://127.0.0.1:${port}/api — programa ${active}, preview ${preview}`);
});
