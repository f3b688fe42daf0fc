/*
 * Turns a serial capture into a CSV table with one row per Modbus RTU request, reply or
 * unparseable fragment. Rows come out in the order they are resolved, not in capture order. The
 * capture file is read twice. The first pass checks for dropped records and notes which write IDs
 * never reached a Completed result. The second pass feeds data records into one Bus per channel
 * ID, which rebuilds frames byte by byte, pairs each request with its reply, and sends every
 * result to the shared Emit callback. Emit writes the row and counts it.
 */
using SerialPorts.Modbus;
using System.Buffers.Binary;
using System.Globalization;

namespace SerialPorts.Capture;

/// <summary>
/// Writes a CSV request/reply audit table.
/// Register columns are one-based 30001/40001-style addresses.
/// </summary>
public static class CompressorRegisterReport
{
    /// <summary>
    /// Writes into a temporary sibling file and moves it over the destination only after WriteCsv
    /// succeeds, so a failed run leaves any earlier CSV in place.
    /// </summary>
    public static int SaveCsv(string path, string destination, string? selectedPort = null)
    {
        string full = Path.GetFullPath(destination);
        if (full.Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a CSV path different from the source capture.", nameof(destination));
        // The random suffix keeps concurrent runs from sharing a temporary file; the finally block
        // removes it when the move has not happened.
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            int rows;
            using (var output = new StreamWriter(temp))
                rows = WriteCsv(path, output, selectedPort);
            File.Move(temp, full, overwrite: true);
            return rows;
        }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// Returns the number of data rows written, not counting the header.
    /// </summary>
    public static int WriteCsv(string path, TextWriter output, string? selectedPort = null)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Each enumeration rewinds the shared stream, so both passes see the whole capture. TCP
        // channels are always skipped, and the port filter ignores case.
        IEnumerable<CaptureRecord> Capture(Action<long>? dropped = null)
        {
            file.Position = 0;
            foreach (CaptureRecord record in CaptureReader.ReadEvents(file, dropped))
                if (!record.Channel.StartsWith("TCP", StringComparison.OrdinalIgnoreCase)
                    && (selectedPort is null || selectedPort.Equals(record.Channel, StringComparison.OrdinalIgnoreCase)))
                    yield return record;
        }

        long lost = 0;
        bool any = false;
        // Keys on channel ID, unit, function, start and quantity; the value is the capture offset
        // of the latest request with that key.
        var previous = new Dictionary<(ushort Channel, byte Unit, int Function, int Address, int Quantity), TimeSpan>();
        // A write ID stays here when its records never reach Completed. The stored value is its
        // last non-Completed result, which is null when only a data chunk carried the ID.
        var incomplete = new Dictionary<long, WriteResult?>();
        foreach (CaptureRecord record in Capture(count => lost = count))
        {
            any = true;
            if (record.WriteId != 0)
            {
                // A later non-Completed record for the same ID puts it back, so the outcome
                // depends on record order.
                if (record.Result == WriteResult.Completed) incomplete.Remove(record.WriteId);
                else incomplete[record.WriteId] = record.Result;
            }
        }
        // Dropped records are fatal because pairing cannot tell where the missing bytes would have
        // fallen.
        if (lost > 0) throw new InvalidDataException(
            $"Capture reports {lost} dropped records without per-port gap locations. Use sniff to inspect raw bytes.");
        if (!any) throw new InvalidDataException("No serial records match the selected port.");

        output.WriteLine("Request UTC,Port,Channel ID,Unit,Function,Table,Offset,First register,Quantity,Requested hex,Requested decimal,Reply hex,Reply decimal,Protocol evidence,Local reply write,Reply attempt UTC,Turnaround ms,Interval since same request block ms");
        int rows = 0;
        var busses = new Dictionary<ushort, Bus>();
        // Takes a request, a reply, or both, plus an evidence text. Table columns are filled only
        // when the request is complete, passes its CRC and is a register request.
        void Emit(Frame? req, Frame? reply, string evidence)
        {
            CaptureRecord first = (req ?? reply)!.First;
            byte[] request = req?.Bytes ?? [];
            byte[] response = reply?.Bytes ?? [];
            // When there is no request, the function comes from the reply with the exception bit
            // cleared. It is -1 when neither frame has two bytes.
            int function = request.Length >= 2 ? request[1]
                : response.Length >= 2 ? response[1] & 0x7F : -1;
            bool readOrWrite = req is not null && ValidRequest(request)
                && RtuFraming.RequestLength(request) == request.Length && Crc16.IsValidFrame(request);
            string start = "", function10 = "", quantity = "", table = "", interval = "";
            ushort[] requestedRegisters = [], responseRegisters = [];
            if (readOrWrite)
            {
                // Function 6 writes a single register, so its quantity is fixed at 1 rather than
                // read from bytes 4–5.
                int start0 = Word(request, 2), requestCount = function == 6 ? 1 : Word(request, 4);
                var key = (first.ChannelId, request[0], function, start0, requestCount);
                if (previous.TryGetValue(key, out TimeSpan before))
                {
                    // Example: the same block requested at offsets 1.000 s and 1.250 s gives an
                    // interval of 250.0000.
                    double ms = (first.Offset - before).TotalMilliseconds;
                    interval = ms.ToString("F4", CultureInfo.InvariantCulture);
                }
                previous[key] = first.Offset;
                start = start0.ToString();
                // Example: function 3 at offset 16 gives 40017, and function 4 at offset 16 gives
                // 30017.
                function10 = ((function == 4 ? 30001 : 40001) + start0).ToString();
                quantity = requestCount.ToString();
                table = function == 4 ? "Input" : "Holding";
                if (function is 6 or 16)
                    requestedRegisters = Words(request, function == 6 ? 4 : 7, requestCount);
                // Exception replies fail this equality, so they show no reply registers.
                if (response.Length != 0 && response[1] == function)
                {
                    if (function is 3 or 4) responseRegisters = Words(response, 3, requestCount);
                    if (function == 6) responseRegisters = Words(response, 4, 1);
                }
            }
            string localWrite = "";
            if (reply is not null)
            {
                localWrite = "Completed";
                // A write ID of 0 means the reply bytes were sent without a tracked write. Any ID
                // left in the incomplete map takes precedence over the Completed default.
                foreach (long id in reply.WriteIds)
                {
                    if (id == 0) { localWrite = "Attempt only"; break; }
                    if (incomplete.TryGetValue(id, out WriteResult? result))
                    {
                        localWrite = result?.ToString() ?? "Completion unobserved";
                        break;
                    }
                }
            }
            // Measured from the last chunk of the request to the first chunk of the reply.
            double? turnaround = req is null || reply is null
                ? null : (reply.First.Offset - req.Last.Offset).TotalMilliseconds;
            string[] fields =
            [
                req?.First.Utc.ToString("O") ?? "",
                first.Channel,
                first.ChannelId.ToString(),
                (req ?? reply)!.Bytes.FirstOrDefault().ToString(),
                function < 0 ? "" : $"0x{function:X2}",
                table,
                start,
                function10,
                quantity,
                Hex(requestedRegisters),
                string.Join(" ", requestedRegisters),
                Hex(responseRegisters),
                string.Join(" ", responseRegisters),
                evidence,
                localWrite,
                reply?.First.Utc.ToString("O") ?? "",
                turnaround?.ToString("F4", CultureInfo.InvariantCulture) ?? "",
                interval
            ];
            // Every field is quoted and embedded quotes are doubled, so commas and quotes inside
            // evidence text stay in one cell.
            output.WriteLine(string.Join(",", fields.Select(s => "\"" + s.Replace("\"", "\"\"") + "\"")));
            rows++;
        }

        foreach (CaptureRecord record in Capture())
        {
            // Records that carry a write result are status events, not bus data, and were used
            // only in the first pass.
            if (record.Result != null)
                continue;
            if (!busses.TryGetValue(record.ChannelId, out Bus? bus))
                busses.Add(record.ChannelId, bus = new Bus(Emit));
            bus.Add(record);
        }
        // Partial frames and requests still waiting for a reply are flushed per bus after all live
        // rows have been written.
        foreach (Bus bus in busses.Values) bus.Finish();
        return rows;
    }

    private static string Hex(ushort[] words) => string.Join(" ", words.Select(w => $"0x{w:X4}"));
    private static ushort Word(byte[] frame, int offset) => BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(offset));
    private static ushort[] Words(byte[] frame, int offset, int count)
        => Enumerable.Range(0, count).Select(i => Word(frame, offset + 2 * i)).ToArray();
    /// <summary>
    /// Accepts only functions 3, 4, 6 and 16. For 3 or 4 at start 65500, a quantity of 36 still
    /// fits (65536), but 37 is rejected.
    /// </summary>
    private static bool ValidRequest(byte[] frame)
    {
        if (frame.Length < 8) return false;
        int count = frame[1] == 6 ? 1 : Word(frame, 4);
        if (count <= 0 || Word(frame, 2) + count > 65536) return false;
        return frame[1] switch { 3 or 4 => count <= 125, 6 => true,
            16 => count <= 123 && frame[6] == count * 2, _ => false };
    }

    /// <summary>
    /// WriteIds holds the IDs of the TX chunks that supplied the frame's bytes; RX frames carry
    /// none.
    /// </summary>
    private sealed record Frame(CaptureRecord First, CaptureRecord Last, byte[] Bytes, long[] WriteIds);

    /// <summary>
    /// Rebuilds frames on one channel. RX bytes are parsed as requests and TX bytes as replies, and
    /// at most one request waits for its reply.
    /// </summary>
    private sealed class Bus
    {
        private readonly Action<Frame?, Frame?, string> _emit;
        private readonly List<byte> _bytes;
        private readonly HashSet<long> _writeIds;
        private CaptureRecord? _first;
        private CaptureRecord? _last;
        private Frame? _pending;
        /// <summary>
        /// Unit/function pairs whose replies can no longer be trusted. Entries are never removed,
        /// so every later reply with that pair is reported as ambiguous.
        /// </summary>
        private readonly HashSet<(byte Unit, int Function)> _uncertain;
        /// <summary>
        /// Once set, the rest of the current direction run is ignored until the direction changes.
        /// </summary>
        private bool _discard;
        private Direction? _direction;

        public Bus(Action<Frame?, Frame?, string> emit)
        {
            _emit = emit;
            _bytes = new List<byte>(256); _writeIds = []; _uncertain = [];
        }

        public void Add(CaptureRecord chunk)
        {
            if (_direction != chunk.Direction)
            {
                // A direction change ends any partly built frame. A completed request survives the
                // change because the buffer is already empty.
                FlushPartial();
                _direction = chunk.Direction; _discard = false;
            }
            if (_discard) return;
            foreach (byte b in chunk.Data)
            {
                _first ??= chunk;
                _last = chunk;
                _bytes.Add(b);
                if (chunk.Direction == Direction.Tx) _writeIds.Add(chunk.WriteId);
                Span<byte> bytes = System.Runtime.InteropServices
                    .CollectionsMarshal.AsSpan(_bytes);
                int length = chunk.Direction == Direction.Rx
                    ? RtuFraming.RequestLength(bytes)
                    : RtuFraming.ResponseLength(bytes);
                // A length of 0 means more bytes are needed to know the length; a positive length
                // above the bytes so far means the frame is not complete yet.
                if (length == 0 || (length <= 256 && length > bytes.Length)) continue;
                // A length out of range, or a CRC failure at full length, ends the frame; the
                // bytes are emitted as a fragment.
                if (length is > 256 or < 0 || !Crc16.IsValidFrame(bytes))
                {
                    FlushPartial(); _discard = true; return;
                }
                HandleFrame(new Frame(_first, chunk, bytes.ToArray(), [.. _writeIds]));
                ResetFrame();
            }
        }

        private void HandleFrame(Frame frame)
        {
            byte[] bytes = frame.Bytes;
            // A new request while another is pending closes the old one unanswered and marks its
            // unit/function as uncertain.
            if (frame.First.Direction == Direction.Rx)
            {
                if (_pending is not null)
                {
                    _emit(_pending, null, "Another request observed before reply");
                    _uncertain.Add((_pending.Bytes[0], _pending.Bytes[1]));
                }
                _pending = frame;
                // Requests to unit 0 or invalid requests get no reply pairing. Only broadcast
                // writes (6 or 16) get the broadcast text; a broadcast read falls into the invalid
                // text.
                if (bytes[0] == 0 || !ValidRequest(bytes))
                {
                    _emit(frame, null, bytes[0] == 0 && bytes[1] is 6 or 16
                        ? "Broadcast; no reply expected" : "Unsupported or invalid register request");
                    _pending = null;
                }
                return;
            }
            byte[]? request = _pending?.Bytes;
            (byte Unit, int Function) key = (bytes[0], bytes[1] & 0x7F);
            if (_uncertain.Contains(key))
            {
                // If the pending request has the ambiguous pair, it is closed as unmatched rather
                // than paired with a reply that may belong to an earlier request.
                if (request is not null && request[0] == key.Unit && request[1] == key.Function)
                {
                    _emit(_pending, null, "Reply could not be matched");
                    _pending = null;
                }
                _emit(null, frame, "Ambiguous reply");
                return;
            }
            if (request is null || !Matches(request, bytes))
            {
                _emit(null, frame, "Unmatched reply");
                return;
            }
            // Exception replies report their exception code from byte 2.
            string evidence = (bytes[1] & 0x80) != 0 ? $"Exception 0x{bytes[2]:X2}"
                : bytes[1] switch { 6 => "Address and value echoed", 16 => "Address and quantity echoed", _ => "Read response" };
            _emit(_pending, frame, evidence);
            _pending = null;
        }

        /// <summary>
        /// A read matches on byte count, e.g. a quantity of 10 expects 20. Writes must echo bytes
        /// 2–5 of the request.
        /// </summary>
        private static bool Matches(byte[] request, byte[] response)
        {
            if (request[0] != response[0]) return false;
            if (response[1] == (request[1] | 0x80)) return true;
            if (response[1] != request[1]) return false;
            return request[1] is 3 or 4
                ? response[2] == Word(request, 4) * 2
                : request.AsSpan(2, 4).SequenceEqual(response.AsSpan(2, 4));
        }

        private void FlushPartial()
        {
            // The check on _first keeps the pending request alive when the buffer is empty.
            if (_first is null) return;
            if (_pending is not null)
            {
                _emit(_pending, null, "Incomplete or invalid frame before reply");
                // A pending request is closed before the fragment, because the fragment may be its
                // damaged reply.
                _uncertain.Add((_pending.Bytes[0], _pending.Bytes[1]));
            }
            var frame = new Frame(_first, _last!, _bytes.ToArray(), [.. _writeIds]);
            if (_first.Direction == Direction.Tx)
                _emit(null, frame, "Incomplete or invalid TX frame");
            else
                _emit(frame, null, "Incomplete or invalid RX frame");
            _pending = null;
            ResetFrame();
        }

        private void ResetFrame() { _first = _last = null; _bytes.Clear(); _writeIds.Clear(); }
        /// <summary>
        /// Flushing first means a request still waiting behind a fragment is reported as
        /// invalid-before-reply rather than as lacking a reply.
        /// </summary>
        public void Finish()
        {
            FlushPartial();
            if (_pending is not null) _emit(_pending, null, "No reply observed before capture ended");
        }
    }
}
