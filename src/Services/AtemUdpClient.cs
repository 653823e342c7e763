using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LordaTec.Helpers;

namespace LordaTec.Services;

/// <summary>
/// Cliente UDP mínimo para el protocolo binario del ATEM (Blackmagic).
///
/// Sigue el handshake estándar de los ATEM switcher:
/// 1. Enviar paquete Hello (flag 0x10) con un puerto efímero.
/// 2. El switcher responde con su Session ID propio.
/// 3. Cliente confirma con un Ack que incluye el Session ID asignado.
/// 4. Switcher manda comandos individuales (ProgramInput, PreviewInput, etc.).
/// 5. Cada paquete que recibimos con flag 0x08 (AckRequest) hay que confirmarlo.
/// </summary>
public class AtemUdpClient : IDisposable
{
    /// <summary>
    /// Client for the switcher's UDP protocol; program/preview inputs start at -1 until the
    /// switcher reports them, and Dispose resets them to -1.
    /// </summary>
    private const int AtemPort = 9910;

    private const byte FlagAckRequest = 0x08;
    private const byte FlagInit = 0x10;
    private const byte FlagRetry = 0x20;
    private const byte FlagRequest = 0x40;
    private const byte FlagAck = 0x80;

    private UdpClient? _udp;
    private IPEndPoint? _switcherEp;
    private CancellationTokenSource? _cts;
    private ushort _sessionId;
    private bool _initialized;

    /// <summary>Estado actual del programa: cámara EN VIVO en TODO el set.</summary>
    public int CurrentProgramInput { get; private set; } = -1;

    /// <summary>Estado actual del preview: cámara EN PREVIEW lista para pasar a aire.</summary>
    public int CurrentPreviewInput { get; private set; } = -1;

    public bool IsConnected => _initialized && _udp != null;

    public event Action<int, int>? OnTallyChanged;
    public event Action<string>? OnStatus;
    public event Action<string>? OnError;

    public async Task ConnectAsync(string host, CancellationToken ct)
    {
        // Reconnecting always tears down the previous socket, loops and state first.
        Dispose();

        try
        {
            var ips = await Dns.GetHostAddressesAsync(host, ct);
            // Forzamos IPv4 — el ATEM solo usa IPv4 en UDP
            var ipv4 = Array.Find(ips, a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 == null)
            {
                OnError?.Invoke($"No se pudo resolver {host} a IPv4.");
                return;
            }

            _switcherEp = new IPEndPoint(ipv4, AtemPort);
            // Port 0 lets the OS choose the ephemeral local port the switcher replies to.
            _udp = new UdpClient(0, AddressFamily.InterNetwork);
            _udp.Client.ReceiveTimeout = 1000;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            OnStatus?.Invoke($"🟡 Conectando a ATEM {host}...");
            Logger.Log("ATEM", $"Conectando a {ipv4}:{AtemPort}");

            await SendHelloAsync();

            _ = Task.Run(() => ReceiveLoopAsync(_cts.Token), _cts.Token);
            // Only one Hello retry, after 3 s; if still not initialised after that, no further
            // attempts are made.
            _ = Task.Run(() => RetryHelloIfNeededAsync(_cts.Token), _cts.Token);
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Error conectando a ATEM: {ex.Message}");
            Logger.Log("ATEM", $"Error conectando: {ex}");
        }
    }

    private async Task SendHelloAsync()
    {
        if (_udp == null || _switcherEp == null) return;
        // Hello packet: header 12 bytes + 8 bytes payload
        var pkt = new byte[20];
        pkt[0] = FlagInit;       // 0x10 = init
        pkt[1] = 0x14;           // length = 20 (12 header + 8 payload)
        pkt[2] = 0x00;           // session ID hi
        pkt[3] = 0x00;           // session ID lo
        pkt[12] = 0x01;          // primer byte del payload

        await _udp.SendAsync(pkt, pkt.Length, _switcherEp);
        Logger.Log("ATEM", "Hello packet enviado");
    }

    private async Task RetryHelloIfNeededAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(3000, ct);
            if (!_initialized && !ct.IsCancellationRequested)
            {
                OnStatus?.Invoke("🟡 Reintentando handshake ATEM...");
                await SendHelloAsync();
            }
        }
        catch { }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        if (_udp == null) return;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var res = await _udp.ReceiveAsync(ct);
                await HandlePacketAsync(res.Buffer);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { /* timeout normal */ }
            catch (Exception ex)
            {
                Logger.Log("ATEM", $"Error en recv loop: {ex.Message}");
            }
        }
    }

    private async Task HandlePacketAsync(byte[] pkt)
    {
        // Anything shorter than the 12-byte header is dropped.
        if (pkt.Length < 12) return;

        // Header 12 bytes (flags + length en los primeros 2 bytes)
        var flag = (byte)(pkt[0] & 0xF8);
        var length = (ushort)(((pkt[0] & 0x07) << 8) | pkt[1]);
        var sessionId = (ushort)((pkt[2] << 8) | pkt[3]);
        // ID del paquete remoto (bytes 10-11), es el que se confirma con el Ack
        var remotePacketId = (ushort)((pkt[10] << 8) | pkt[11]);

        // Detectar si el switcher nos asigna Session ID (tras Hello)
        if ((flag & FlagInit) != 0)
        {
            _sessionId = sessionId;
            _initialized = true;
            OnStatus?.Invoke($"🟢 Handshake ATEM OK");
            Logger.Log("ATEM", $"Session ID asignado: {_sessionId}");
            // Confirmar el Session ID con un Ack
            await SendAckAsync(remotePacketId);
            return;
        }

        // Si el switcher nos pide confirmar (flag 0x08), mandar Ack
        if ((flag & FlagAckRequest) != 0 && _initialized)
        {
            await SendAckAsync(remotePacketId);
        }

        // Procesar comandos según el payload (después del header de 12 bytes)
        if (length > 12 && _initialized)
        {
            ProcessCommands(pkt, 12, length);
        }
    }

    private async Task SendAckAsync(ushort pktId)
    {
        if (_udp == null || _switcherEp == null) return;

        // Ack packets are header-only: the session id in bytes 2–3 and the acknowledged remote id
        // in bytes 4–5.
        var pkt = new byte[12];
        pkt[0] = FlagAck;              // Ack flag
        pkt[1] = 0x0C;                 // length 12
        pkt[2] = (byte)(_sessionId >> 8);
        pkt[3] = (byte)(_sessionId & 0xFF);
        pkt[4] = (byte)(pktId >> 8);
        pkt[5] = (byte)(pktId & 0xFF);

        await _udp.SendAsync(pkt, pkt.Length, _switcherEp);
    }

    /// <summary>
    /// Procesa los comandos del switcher.
    /// Cada comando tiene: 2 bytes length, 2 bytes reserved, 4 bytes name (ASCII), N bytes payload.
    ///
    /// Comandos relevantes para Tally:
    /// - "PrgI" = ProgramInput (cámara EN VIVO)
    /// - "PrvI" = PreviewInput (cámara en PREVIEW)
    /// </summary>
    private void ProcessCommands(byte[] pkt, int offset, int totalLength)
    {
        int pos = offset;
        // Bounded by both the declared length and the real buffer size, so a lying header cannot
        // read past the array.
        while (pos + 8 <= totalLength && pos + 8 <= pkt.Length)
        {
            var cmdLen = (ushort)((pkt[pos] << 8) | pkt[pos + 1]);
            // A command shorter than its own 8-byte header would stall or rewind the loop, so
            // parsing stops there.
            if (cmdLen < 8 || pos + cmdLen > pkt.Length) break;

            var cmdName = System.Text.Encoding.ASCII.GetString(pkt, pos + 4, 4);

            // ProgramInput: byte[8] = ME (0=main), bytes[10-11] = input ID
            if (cmdName == "PrgI")
            {
                // Only mix/effect 0 is tracked; other M/E buses are ignored.
                if (pos + 8 + 4 <= pkt.Length && pkt[pos + 8] == 0)
                {
                    int newProg = (pkt[pos + 10] << 8) | pkt[pos + 11];
                    // The event fires only on change, and always with the pair (program, preview),
                    // where the other value may still be -1.
                    if (newProg != CurrentProgramInput)
                    {
                        CurrentProgramInput = newProg;
                        OnTallyChanged?.Invoke(CurrentProgramInput, CurrentPreviewInput);
                    }
                }
            }
            // PreviewInput: byte[8] = ME, bytes[10-11] = input ID
            else if (cmdName == "PrvI")
            {
                if (pos + 8 + 4 <= pkt.Length && pkt[pos + 8] == 0)
                {
                    int newPrv = (pkt[pos + 10] << 8) | pkt[pos + 11];
                    if (newPrv != CurrentPreviewInput)
                    {
                        CurrentPreviewInput = newPrv;
                        OnTallyChanged?.Invoke(CurrentProgramInput, CurrentPreviewInput);
                    }
                }
            }

            pos += cmdLen;
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _udp?.Close(); } catch { }
        _udp = null;
        _cts = null;
        _initialized = false;
        _sessionId = 0;
        CurrentProgramInput = -1;
        CurrentPreviewInput = -1;
    }
}
