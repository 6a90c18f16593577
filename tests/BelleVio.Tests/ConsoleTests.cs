/*
 * Starts the BelleVio.Part console build as a child dotnet process on a synthetic pcap. The tests
 * check exit codes, the JSON printed on standard output, and the dumps and traces written to
 * standard error. Each test instance writes its own fight.pcap in its temporary folder.
 */
using System.Diagnostics;

namespace BelleVio.Tests;

public class ConsoleTests : TempFolder
{
    readonly string _pcap;

    public ConsoleTests() => _pcap = Wire.Pcap(Path.Combine(Folder, "fight.pcap"), Wire.Fight());

    static (int Code, string Output, string Errors) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BelleVio.Part.dll"));
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to its end. This way
        // neither pipe can fill up and stall the child.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, errors.Result);
    }

    [Fact]
    public void DecodePrintsCountersActorsOpcodesAndParticipants()
    {
        var (code, output, _) = Run("decode", _pcap);

        Assert.Equal(0, code);
        Assert.Contains("\"Hits\": 3,", output);
        Assert.Contains("\"Name\": \"Alice\",\n      \"Role\": \"Gladiator\"", output);
        Assert.Contains("\"Opcode\": \"0538\"", output);
        Assert.Contains("\"Key\": 102,\n      \"Name\": \"Источник 102\",\n      \"Identified\": true,\n      \"Damage\": 3400", output);
    }

    [Theory]
    [InlineData("0538", "65016600912904018407")]
    [InlineData("all:0538", "65016600912904018407")]
    [InlineData("bad:*", "")]
    public void DumpsPrintThePayloadsOfTheChosenOpcodeAndEvent(string filter, string expected)
    {
        var (code, _, errors) = Run("decode", _pcap, filter);

        Assert.Equal(0, code);
        Assert.Equal(expected, errors.Trim());
    }

    [Fact]
    public void TracePrintsTheHitsAndRecordsOfTheGivenEntities()
    {
        // Entity 102 has a single hit in the fight, at three seconds, on target 300.
        var errors = Run("trace", _pcap, "102").Errors.Trim().Split('\n');

        Assert.Equal(["00:00:03.000 102->300 17010001 3400"], errors);
    }

    [Fact]
    public void StreamsAndExportWorkOnTransportAlone()
    {
        Assert.Contains("\"DeliveredBytes\": 156,", Run("streams", _pcap).Output);
        var folder = Path.Combine(Folder, "export");
        Assert.Equal(0, Run("export", _pcap, folder).Code);
        Assert.Equal(["000001.bin", "chunks.jsonl", "report.json"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void LiveMissingFilesAndWrongArgumentsFailWithAPlainMessage()
    {
        // The message is only checked off Windows, where live capture is refused with exit code 1.
        if (!OperatingSystem.IsWindows()) Assert.Equal((1, "Захват игры доступен на Windows."), Trim(Run("live")));
        Assert.Equal(1, Run("decode", Path.Combine(Folder, "missing.pcap")).Code);
        Assert.StartsWith("Использование:", Run("decode").Errors);
        // An entity given by name instead of number exits with 2, unlike the code 1 for a missing
        // file.
        Assert.Equal(2, Run("trace", _pcap, "Alice").Code);

        static (int, string) Trim((int Code, string Output, string Errors) run) => (run.Code, run.Errors.Trim());
    }
}
