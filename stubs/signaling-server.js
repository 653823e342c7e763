// Stands in for the LordaTec intercom server, which cannot be had here: Socket.IO rooms, the
// WebRTC relay, talking targets and tally (server-side vMix/ATEM polling and the Director's local
// relay), exactly the protocol SignalingService speaks.
// Rooms exist only from --room on the command line, because create-room is a check of the event
// ticket (a licence), and this stand-in refuses every ticket.
//   node stubs/signaling-server.js [--port 2323] --room SALA01 [--room SALA02 ...]
const http = require('http');
const dgram = require('dgram');
const { Server } = require('socket.io');

const args = process.argv.slice(2);
const port = Number(valueOf('--port') ?? 2323);
const rooms = new Map(); // code → { members: Map(sid → {name, role, talkingTargets}), tally }
args.forEach((a, i) => { if (a === '--room') rooms.set(args[i + 1], { members: new Map(), tally: null }); });

function valueOf(flag) {
  const i = args.indexOf(flag);
  return i >= 0 ? args[i + 1] : undefined;
}

const server = http.createServer();
const io = new Server(server);

io.on('connection', (socket) => {
  let joined = null;

  socket.on('create-room', () => {
    socket.emit('room-error', 'Ticket de Evento inválido o vencido.');
  });

  socket.on('join-room', (name, role, roomCode) => {
    const room = rooms.get(roomCode);
    if (!room) {
      socket.emit('room-error', `La sala ${roomCode} no existe.`);
      return;
    }
    leave();
    const others = {};
    for (const [sid, member] of room.members) others[sid] = member;
    room.members.set(socket.id, { name, role, talkingTargets: [] });
    joined = roomCode;
    socket.join(roomCode);
    socket.emit('room-joined', roomCode);
    socket.emit('current-users', others);
    socket.to(roomCode).emit('user-joined', socket.id, name, role);
  });

  for (const event of ['webrtc-offer', 'webrtc-answer', 'webrtc-ice-candidate']) {
    socket.on(event, (targetSid, payload) => io.to(targetSid).emit(event, socket.id, payload));
  }

  socket.on('user-talking-target', (roomCode, targets) => {
    const member = rooms.get(roomCode)?.members.get(socket.id);
    if (!member) return;
    member.talkingTargets = targets;
    socket.to(roomCode).emit('user-talking-target', socket.id, targets);
  });

  socket.on('start-tally-sync', (roomCode, ip, mapping, source) => {
    const room = rooms.get(roomCode);
    if (!room) return;
    stopTally(room);
    room.tally = (source === 'atem' ? pollAtem : pollVmix)(roomCode, ip, mapping);
  });

  socket.on('stop-tally-sync', (roomCode) => {
    const room = rooms.get(roomCode);
    if (room) stopTally(room);
  });

  socket.on('local-tally-state', (roomCode, active, preview) => {
    if (rooms.has(roomCode)) io.to(roomCode).emit('tally-state', active, preview);
  });

  socket.on('local-tally-status', (roomCode, msg) => {
    if (rooms.has(roomCode)) io.to(roomCode).emit('tally-sync-status', msg);
  });

  socket.on('disconnect', leave);

  function leave() {
    if (!joined) return;
    rooms.get(joined).members.delete(socket.id);
    socket.leave(joined);
    io.to(joined).emit('user-left', socket.id);
    joined = null;
  }
});

function stopTally(room) {
  if (room.tally) room.tally.stop();
  room.tally = null;
}

/** Turns program/preview inputs into the roles mapped to them and tells the room on change. */
function tallyReporter(roomCode, mapping, label) {
  let last = null;
  return {
    state(program, preview) {
      const key = `${program}/${preview}`;
      if (key === last) return;
      last = key;
      const roles = (input) => Object.keys(mapping).filter((role) => Number(mapping[role]) === input);
      io.to(roomCode).emit('tally-state', roles(program), roles(preview));
      io.to(roomCode).emit('tally-sync-status', `🟢 ${label} — PGM: ${program ?? '-'} PVW: ${preview ?? '-'}`);
    },
    error(msg) {
      const key = `error:${msg}`;
      if (key === last) return;
      last = key;
      io.to(roomCode).emit('tally-sync-status', `🔴 ${label}: ${msg}`);
    },
  };
}

function pollVmix(roomCode, ip, mapping) {
  const host = ip.includes(':') ? ip : `${ip}:8088`;
  const report = tallyReporter(roomCode, mapping, `vMix ${host}`);
  let stopped = false;
  let timer = null;

  const poll = () => {
    const req = http.get(`http://${host}/api`, { timeout: 900 }, (res) => {
      let xml = '';
      res.setEncoding('utf8');
      res.on('data', (chunk) => { xml += chunk; });
      res.on('end', () => {
        const input = (tag) => {
          const m = new RegExp(`<${tag}>(\\d+)</${tag}>`, 'i').exec(xml);
          return m ? Number(m[1]) : null;
        };
        report.state(input('active'), input('preview'));
        next(200);
      });
    });
    req.on('timeout', () => req.destroy(new Error('sin respuesta')));
    req.on('error', (err) => { report.error(err.message); next(2000); });
  };
  const next = (ms) => { if (!stopped) timer = setTimeout(poll, ms); };

  poll();
  return { stop() { stopped = true; clearTimeout(timer); } };
}

/** The same handshake AtemUdpClient uses: Hello, session id from the answer, an ack per packet. */
function pollAtem(roomCode, ip, mapping) {
  const host = ip.split(':')[0];
  const report = tallyReporter(roomCode, mapping, `ATEM ${host}`);
  const udp = dgram.createSocket('udp4');
  let session = 0;
  let program = null;
  let preview = null;
  let answered = false;

  const send = (packet) => udp.send(packet, 9910, host, (err) => { if (err) report.error(err.message); });
  const hello = () => {
    const packet = Buffer.alloc(20);
    packet[0] = 0x10;
    packet[1] = 20;
    packet[12] = 0x01;
    send(packet);
  };
  const ack = (packetId) => {
    const packet = Buffer.alloc(12);
    packet[0] = 0x80;
    packet[1] = 12;
    packet.writeUInt16BE(session, 2);
    packet.writeUInt16BE(packetId, 4);
    send(packet);
  };

  udp.on('message', (pkt) => {
    if (pkt.length < 12) return;
    answered = true;
    const flags = pkt[0] & 0xf8;
    const length = Math.min(((pkt[0] & 0x07) << 8) | pkt[1], pkt.length);
    if (flags & 0x10) {
      session = pkt.readUInt16BE(2);
      ack(pkt.readUInt16BE(10));
      return;
    }
    if (flags & 0x08) ack(pkt.readUInt16BE(10));
    for (let pos = 12; pos + 8 <= length;) {
      const cmdLength = pkt.readUInt16BE(pos);
      if (cmdLength < 8 || pos + cmdLength > length) break;
      const name = pkt.toString('ascii', pos + 4, pos + 8);
      if ((name === 'PrgI' || name === 'PrvI') && cmdLength >= 12 && pkt[pos + 8] === 0) {
        if (name === 'PrgI') program = pkt.readUInt16BE(pos + 10);
        else preview = pkt.readUInt16BE(pos + 10);
      }
      pos += cmdLength;
    }
    if (program !== null || preview !== null) report.state(program, preview);
  });
  udp.on('error', (err) => report.error(err.message));

  hello();
  const noAnswer = setTimeout(() => { if (!answered) report.error('el switcher no responde'); }, 3000);
  return { stop() { clearTimeout(noAnswer); udp.close(); } };
}

server.listen(port, '127.0.0.1', () => {
  console.log(`signaling-server escuchando en http://127.0.0.1:${port} — salas: ${[...rooms.keys()].join(', ') || '(ninguna)'}`);
});
