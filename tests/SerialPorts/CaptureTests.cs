/*
 * Wraps the slave end of a loopback serial pair in a traffic capture. It drives one Modbus RTU
 * write and one read through a server, then reads the capture file back, prints it as text,
 * summarises request turnaround and turns it into a register CSV report. The capture is disposed
 * before any reading, so the file is complete when CaptureReader opens it.
 */
using SerialPorts;
using SerialPorts.Capture;
using SerialPorts.Modbus;

namespace Tests.SerialPorts;

public class CaptureTests
{
    [Fact]
    public async Task Tapped_rtu_traffic_reads_back_prints_and_turns_into_a_register_report()
    {
        // GetTempFileName creates the capture file, and the CSV path is derived from it. The
        // finally block deletes both files.
        string path = Path.GetTempFileName(), csv = path + ".csv";
        try
        {
            var (master, slave) = LoopbackChannel.CreatePair("LoopA", "COM7");
            var capture = new TrafficCapture(path);
            using var stop = new CancellationTokenSource();
            // Only the slave side is tapped, so every record is on COM7. Requests arriving at the
            // server are Rx and its replies are Tx.
            var server = new ModbusRtuServer(new TappedChannel(slave, capture), new Dictionary<byte, RegisterBank> { [1] = new() });
            Task serving = Task.Run(() => server.RunAsync(stop.Token));
            var client = new ModbusRtuClient(master);
            await client.WriteMultipleRegistersAsync(1, 9, new ushort[] { 0x0102 });
            await client.ReadHoldingRegistersAsync(1, 9, new ushort[1]);
            stop.Cancel();
            // Cancelling ends the server task with an OperationCanceledException. Awaiting it
            // ensures the server has stopped writing before the capture is disposed.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
            await capture.DisposeAsync();

            var records = CaptureReader.Read(path).ToList();
            Assert.Equal([Direction.Rx, Direction.Tx, Direction.Rx, Direction.Tx], records.Select(r => r.Direction));
            Assert.All(records, r => Assert.Equal("COM7", r.Channel));
            // The read response is unit 1, function 3, byte count 2, then 0x01 and 0x02, which is
            // the value 0x0102 written earlier.
            Assert.Equal(new byte[] { 1, 3, 2, 1, 2 }, records[3].Data[..5]);
            Assert.True(records[3].Offset >= records[2].Offset);
            Assert.Contains(CaptureReader.ReadEvents(path), r => r.WriteId == records[1].WriteId && r.Result == WriteResult.Completed);

            var text = new StringWriter();
            CaptureFormatter.WriteText(records, text);
            string[] lines = text.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, lines.Length);
            // The fourth printed line is the read reply, shown as the second attempt with a length
            // of 7 bytes and its hex data.
            Assert.Contains(" TX Attempt #2    7  010302010", lines[3]);
            var stats = Assert.Single(CaptureFormatter.Turnaround(records));
            Assert.Equal(("COM7", 2L, 2L), (stats.Channel, stats.Requests, stats.Responses));

            // The two transactions give two report rows after the header: rows[1] is the write and
            // rows[2] is the read.
            Assert.Equal(2, CompressorRegisterReport.SaveCsv(path, csv));
            string[] rows = File.ReadAllLines(csv);
            // Offset 9 is shown as register 40010 in 1-based holding register numbering, and
            // 0x0102 is shown in decimal as 258.
            Assert.Contains("\"COM7\",\"1\",\"1\",\"0x03\",\"Holding\",\"9\",\"40010\",\"1\",\"\",\"\",\"0x0102\",\"258\",\"Read response\",\"Completed\"", rows[2]);
            Assert.Contains("\"Address and quantity echoed\",\"Completed\"", rows[1]);
        }
        finally
        {
            File.Delete(path);
            File.Delete(csv);
        }
    }
}
