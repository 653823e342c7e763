// Stands in for an ATEM switcher, which cannot be had here: its UDP handshake and the program and
// preview inputs of M/E 0 (PrgI/PrvI), on 127.0.0.1:9910, the port AtemUdpClient fixes.
//   node stubs/atem.js [--program 1] [--preview 2]
// Lines on stdin change the state and send it to every client: `program N`, `preview N`, `cut`.
const dgram = require('dgram');
const readline = require('readline');

const args = process.argv.slice(2);
const valueOf = (flag, fallback) => {
  const i = args.indexOf(flag);
  return i >= 0 ? Number(args[i + 1]) : fallback;
};
let program = valueOf('--program', 1);
let preview = valueOf('--preview', 2);

const udp = dgram.createSocket('udp4');
const clients = new Map(); // "address:port" → { address, port, session, packetId }
let nextSession = 0x8001;

function header(flags, length, session, packetId) {
  const packet = Buffer.alloc(length);
  packet[0] = flags | (length >> 8);
  packet[1] = length & 0xff;
  packet.writeUInt16BE(session, 2);
  packet.writeUInt16BE(packetId, 10);
  return packet;
}

function command(name, input) {
  const cmd = Buffer.alloc(12);
  cmd.writeUInt16BE(12, 0);
  cmd.write(name, 4, 'ascii');
  cmd[8] = 0; // M/E 0
  cmd.writeUInt16BE(input, 10);
  return cmd;
}

function sendState(client) {
  client.packetId = (client.packetId + 1) & 0x7fff;
  const body = Buffer.concat([command('PrgI', program), command('PrvI', preview)]);
  const packet = header(0x08, 12 + body.length, client.session, client.packetId);
  body.copy(packet, 12);
  udp.send(packet, client.port, client.address);
}

udp.on('message', (pkt, from) => {
  if (pkt.length < 12) return;
  const key = `${from.address}:${from.port}`;
  if (pkt[0] & 0x10) {
    const client = { address: from.address, port: from.port, session: nextSession++, packetId: 0 };
    clients.set(key, client);
    udp.send(header(0x10, 20, client.session, 0), from.port, from.address);
    sendState(client);
  }
  // Acks (0x80) need no answer: nothing is resent here.
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const [verb, value] = line.trim().split(/\s+/);
  if (verb === 'program') program = Number(value);
  else if (verb === 'preview') preview = Number(value);
  else if (verb === 'cut') [program, preview] = [preview, program];
  else return;
  console.log(`programa ${program}, preview ${preview}`);
  clients.forEach(sendState);
});

udp.bind(9910, '127.0.0.1', () => {
  console.log(`atem escuchando en udp://127.0.0.1:9910 — programa ${program}, preview ${preview}`);
});
