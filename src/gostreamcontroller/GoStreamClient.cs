using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace VUGoStreamController;

/// <summary>
/// Frames JSON messages over TCP: a 5-byte header (two start bytes, a type byte, a 16-bit size
/// stored low byte first), then the payload, then a 2-byte CRC. The size counts the payload plus
/// the CRC.
/// </summary>
public class GoStreamClient : IDisposable
{
    private TcpClient? tcpClient;
    private NetworkStream? stream;
    private bool connected = false;
    private CancellationTokenSource? receiveCts;


    /// <summary>
    /// Keeps bytes between reads, because one read may hold part of a frame or several frames.
    /// Guarded by locking on itself.
    /// </summary>
    private readonly List<byte> receiveBuffer = new();

    // PCAP szerint:
    // 0xEB 0xA6 = header
    // 0x00 = protocol type (Command/JSON)
    // size = 2 bájt
    private const byte HEAD1 = 0xEB;
    private const byte HEAD2 = 0xA6;
    private const byte ProType = 0x00;

    // Események (ezeket a MainWindow-ban fogjuk használni)
    public event Action<string>? JsonReceived;                // Nyers JSON string
    public event Action<GoStreamMessage>? MessageReceived;    // Feldolgozott JSON objektum

    // -------------------------
    //  Csatlakozás
    // -------------------------
    public async Task<bool> ConnectAsync(string ip, int port = 19010)
    {
        try
        {
            tcpClient = new TcpClient();
            // A connect that has not finished within 2 seconds counts as failure. A refused
            // connect also finishes first; GetStream then throws, and the catch reports false.
            var connectTask = tcpClient.ConnectAsync(ip, port); // aszinkron, amíg összeköt

            // max 2 sec váakozás amíg összeköt nem akad el...             
            if (await Task.WhenAny(connectTask, Task.Delay(2000)) == connectTask)
            {
                stream = tcpClient.GetStream();
                connected = true;
                receiveCts = new CancellationTokenSource();
                // The receive loop runs in the background, so events are raised on a thread-pool
                // thread, not the UI thread.
                _ = Task.Run(() => ReceiveDataAsync(receiveCts.Token));              
                Console.WriteLine($"Kapcsolódva a GoStreamhez: {ip}:{port}");
                return true;
            } else 
                return false;
}
        catch (Exception)
        {           
            return false;
        }
    }

    // -------------------------
    //  Lecsatlakozás
    // -------------------------
    public void Disconnect()
    {
        // Cleared first so the receive loop stops. Cancelling before closing ends a pending read.
        connected = false;

        try
        {
            receiveCts?.Cancel();
            stream?.Close();
            tcpClient?.Close();
        }
        catch { /* szándékosan üres – ne crasheljen Disconnect */ }
    }

    // -------------------------
    //  FOLYAMATOS BETÖLTÉS + CSOMAGOLÁS (Framer)
    // -------------------------


    private async Task ReceiveDataAsync(CancellationToken token)
    {
        byte[] buffer = new byte[1024];

        while (connected && !token.IsCancellationRequested)
        {
            // A read of 0 bytes means the peer closed the connection, which ends the loop.
            int bytes = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token);

            if (bytes > 0)
            {
                // valódi adat beolvasva
                lock (receiveBuffer)
                {
                    receiveBuffer.AddRange(buffer.Take(bytes));
                }

                // Itt bontjuk szét a teljes csomagokat
                ProcessBufferedData();
            }
            else
            {
                // stream lezárult → jelöljük, hogy „nem fogadunk többet”
                connected = false;
            }
        }
    }


    // -------------------------
    //  Átadja a packetet: ProcessPacket -nak
    // -------------------------
    private void ProcessBufferedData()
    {
        // Extracts every complete frame now buffered. Bytes before a start pair are dropped one at
        // a time until the buffer lines up again. The span points into the list's own storage, so
        // the frame is handled before RemoveRange shifts it. Handlers run while the lock is held.
        // A frame that fails validation is still removed.
        lock (receiveBuffer)
        {
            for (; ; )
            {
                // header vizsgálat kigyön a bufferből--> ami nem jó header: dobunk belöle
                bool canReadHeader = receiveBuffer.Count >= 5;
                if (!canReadHeader)
                {
                    // nincs elég adat a teljes headerhez
                    return;
                }

                bool hasStart = receiveBuffer[0] == HEAD1 && receiveBuffer[1] == HEAD2;
                if (!hasStart)
                {
                    receiveBuffer.RemoveAt(0);
                    continue;
                }

                // méret mezõ
                ushort dataSize = (ushort)(receiveBuffer[3] | (receiveBuffer[4] << 8));
                // Example: a size field of 0C 00 gives 12, so the frame is 17 bytes: 5 header, 10
                // JSON, 2 CRC.
                int totalPacketSize = 5 + dataSize;  // head 
                                                     // data

                if (receiveBuffer.Count < totalPacketSize)
                {
                    // még nincs meg a teljes tartalom --> várunk
                    return;
                }

                // 1) KÉSZÍTÜNK EGY SPAN<byte>-ét
                Span<byte> packet = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(receiveBuffer).Slice(0, totalPacketSize);

                // 2) ÁTADJUK A CSOMAGOT FELDOLGOZÁSRA
                ProcessPacket(packet);       // A JSON kiolvasása + események

                // 3) ELTÁVOLÍTJUK az elsõ totalPacketSize bájtot a bufferbõl
                receiveBuffer.RemoveRange(0, totalPacketSize);

                // while ciklus → esetleg több csomag is volt
            }
        }
    }

    // -------------------------
    //  CSOMAG DEKÓDOLÁS + CRC ELLENÕRZÉS
    // -------------------------

    private bool ProcessPacket(ReadOnlySpan<byte> packet)
    {
        // Checks the header, size and CRC again. Any mismatch returns false and raises no event.
        try
        {
            if (packet.Length < 5) return false;

            // Head 2 byte
            if (packet[0] != HEAD1 || packet[1] != HEAD2) return false;
            // méret ellenõrzése
            ushort dataSize = BitConverter.ToUInt16(packet.Slice(3, 2));
            if (dataSize + 5 != packet.Length) return false;


            ushort receivedCrc = BitConverter.ToUInt16(packet.Slice(packet.Length - 2, 2));
            // The CRC covers the header and payload, everything except its own last two bytes.
            ushort calcCrc = Crc16Modbus(packet[.. ^2]);
           
            if (receivedCrc != calcCrc) return false;

            // JSON kiolvasása a payload-bõl
            ReadOnlySpan<byte> jsonSpan = packet.Slice(5, dataSize - 2);
            string payload = Encoding.UTF8.GetString(jsonSpan);

            // Anything after the last closing brace is cut off, so trailing bytes inside the
            // payload do not reach the parser.
            int end = payload.LastIndexOf('}');
            if (end >= 0)
                payload = payload.Substring(0, end + 1);

            // --- 1) Nyers JSON esemény (debug, logolás) ---
            JsonReceived?.Invoke(payload);

            // --- 2) Feldolgozott GoStreamMessage szintû esemény ---
            try
            {
                // Deserialization throws when id or type is missing, since both are required. Such
                // messages raise only JsonReceived.
                var msg = JsonSerializer.Deserialize<GoStreamMessage>(payload, JsonOptions);
                if (msg != null)
                {
                    MessageReceived?.Invoke(msg);
                }
            }
            catch (Exception)
            {
                // Ha valamiért nem sikerül a deserializálás, logolhatod
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // -------------------------
    //  CRC CALC
    // -------------------------
    private static ushort Crc16Modbus(ReadOnlySpan<byte> data)
    {
        // Reflected CRC-16 with start value 0xFFFF and polynomial 0xA001, processing each byte low
        // bit first.
        ushort crc = 0xFFFF;

        for (int i = 0; i < data.Length; i++)
        {
            crc ^= data[i];
            for (int j = 0; j < 8; j++)
            {
                bool lsb = (crc & 0x0001) != 0;
                crc >>= 1;

                if (lsb)
                    crc ^= 0xA001;
            }
        }

        return crc;
    }

    // -------------------------
    //  JSON KÜLDÉS
    // -------------------------
    public async Task SendJsonAsync(string jsonText)
    {
        try
        {
            if (!connected)
                return;

            // Line endings become LF and outer whitespace is trimmed before encoding. Does nothing
            // when not connected, and write errors are swallowed.
            string cleanJson = jsonText.Replace("\r\n", "\n").Trim();

            byte[] jsonBytes = Encoding.UTF8.GetBytes(cleanJson);

            byte[] packet = PackData(jsonBytes);

            await stream!.WriteAsync(packet.AsMemory(0, packet.Length));
        }
        catch (Exception)
        {
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };
    // -------------------------
    //  PACK DATA – GoStream protokoll szerinti csomagolás
    // Header EB A6 – 2 byte
    // 0x00      – Command Packet flag
    // méret     – 2 byte
    // JSON (n )
    // CRC (2 byte)
    // -------------------------
    private static byte[] PackData(byte[] data)
    {
        // Example: 10 JSON bytes give a 17-byte packet with a size field of 12.
        int dataSize = data.Length;
        // Total = 2 head + 1 type + 2 size + 2 CRC = 7 + n

        int packetSize = dataSize + 7; // header + type + size + crc
        byte[] buffer = new byte[packetSize];

        buffer[0] = HEAD1;      // EB
        buffer[1] = HEAD2;      // A6
        buffer[2] = ProType;    // 00 -- JSON/Command::

        // méret: JSON hossza + CRC
        var sizeBytes = BitConverter.GetBytes((ushort)(packetSize - 5));
        // The size field holds the JSON length plus 2 for the CRC. The ushort cast keeps only the
        // low 16 bits, so JSON longer than 65533 bytes does not fit.
        sizeBytes.CopyTo(buffer, 3);

        Array.Copy(data, 0, buffer, 5, data.Length);

        // CRC
        ushort crc = Crc16Modbus(buffer.AsSpan(0..^2));
        // The CRC is computed only after the header and payload are written, and it covers every
        // byte before it.
        BitConverter.GetBytes(crc).CopyTo(buffer, packetSize - 2);

        return buffer;
    }

    // -------------------------
    //  DISPOSE
    // -------------------------
    public void Dispose()
    {
        Disconnect();
        GC.SuppressFinalize(this);
    }
}
