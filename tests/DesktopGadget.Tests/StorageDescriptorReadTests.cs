using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DesktopGadget.Product.Windows;
using Xunit;

public class StorageDescriptorReadTests
{
    static void Put(byte[] buffer, int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(at), value);

    /// <summary>A storage device descriptor: strings after the 36-byte header, each ending in NUL.</summary>
    static (byte[] Buffer, int Bytes) Descriptor(string? vendor, string? model, string? serial, uint bus = 7)
    {
        var buffer = new byte[4096];
        int at = 36;
        foreach (var (field, text) in new[] { (12, vendor), (16, model), (24, serial) })
        {
            if (text is null) continue;
            Put(buffer, field, (uint)at);
            at += Encoding.Latin1.GetBytes(text, buffer.AsSpan(at)) + 1;
        }
        Put(buffer, 0, (uint)at);
        Put(buffer, 4, (uint)at);
        Put(buffer, 28, bus);
        return (buffer, at);
    }

    static string Bridge(string text) => "bridge." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void UsbBridgeIdentityHashesVendorModelAndSerial()
    {
        var (buffer, bytes) = Descriptor("ACME ", "Bridge X", " SN42 ");
        Assert.Equal(Bridge("ACME\nBridge X\nSN42"), StorageDescriptorRead.ParseUsbBridgeIdentity(buffer, bytes));
        (buffer, bytes) = Descriptor(null, "Bridge X", "SN42");
        Assert.Equal(Bridge("\nBridge X\nSN42"), StorageDescriptorRead.ParseUsbBridgeIdentity(buffer, bytes));
    }

    [Theory]
    [InlineData("short")]
    [InlineData("over 4096")]
    [InlineData("over the buffer")]
    [InlineData("not USB")]
    [InlineData("version below 36")]
    [InlineData("size below 36")]
    [InlineData("size past the bytes")]
    [InlineData("no model")]
    [InlineData("blank serial")]
    [InlineData("offset inside the header")]
    [InlineData("no NUL")]
    [InlineData("not printable")]
    public void UsbBridgeIdentityRefuses(string fault)
    {
        var (buffer, bytes) = fault switch
        {
            "not USB" => Descriptor("ACME", "Bridge X", "SN42", 0x11),
            "no model" => Descriptor("ACME", null, "SN42"),
            "blank serial" => Descriptor("ACME", "Bridge X", "  "),
            "not printable" => Descriptor("ACME", "Bridge\u00e9", "SN42"),
            _ => Descriptor("ACME", "Bridge X", "SN42"),
        };
        switch (fault)
        {
            case "short": bytes = 35; break;
            case "over 4096": buffer = new byte[4097]; bytes = 4097; break;
            case "over the buffer": buffer = buffer[..bytes]; bytes++; break;
            case "version below 36": Put(buffer, 0, 35); break;
            case "size below 36": Put(buffer, 4, 35); break;
            case "size past the bytes": Put(buffer, 4, (uint)bytes + 1); break;
            case "offset inside the header": Put(buffer, 24, 35); break;
            case "no NUL": bytes--; break;
        }
        Assert.Null(StorageDescriptorRead.ParseUsbBridgeIdentity(buffer, bytes));
    }

    /// <summary>A 560-byte NVMe protocol-specific reply with its health log at 8 + 40.</summary>
    static byte[] Nvme(byte criticalWarning, byte temperature = 0x40)
    {
        var response = new byte[560];
        Put(response, 0, 48);
        Put(response, 4, 48);
        Put(response, 8, 3);
        Put(response, 12, 2);
        Put(response, 24, 40);
        Put(response, 28, 512);
        response[48] = criticalWarning;
        response[49] = temperature;
        return response;
    }

    [Fact]
    public void NvmeSmartStateMapsCriticalWarning()
    {
        Assert.Equal((int)DevicePowerState.Healthy, StorageDescriptorRead.ParseNvmeSmartState(Nvme(0), 560));
        Assert.Equal((int)DevicePowerState.Warning, StorageDescriptorRead.ParseNvmeSmartState(Nvme(0x02), 560));
        Assert.Equal((int)DevicePowerState.Critical, StorageDescriptorRead.ParseNvmeSmartState(Nvme(0x05), 560));
    }

    [Theory]
    [InlineData("short", 0, 0u)]
    [InlineData("over the buffer", 0, 0u)]
    [InlineData("version", 0, 47u)]
    [InlineData("size", 4, 47u)]
    [InlineData("protocol", 8, 2u)]
    [InlineData("data type", 12, 1u)]
    [InlineData("offset inside the header", 24, 39u)]
    [InlineData("short log", 28, 511u)]
    [InlineData("log past the bytes", 24, 41u)]
    [InlineData("wrapping length", 28, uint.MaxValue)]
    [InlineData("all-zero log", 0, 0u)]
    [InlineData("unknown warning bit", 0, 0u)]
    public void NvmeSmartStateRefuses(string fault, int field, uint value)
    {
        var response = Nvme(fault == "unknown warning bit" ? (byte)0x20 : (byte)0, fault == "all-zero log" ? (byte)0 : (byte)0x40);
        if (field != 0 || value != 0) Put(response, field, value);
        int bytes = fault switch { "short" => 559, "over the buffer" => 561, _ => 560 };
        Assert.Null(StorageDescriptorRead.ParseNvmeSmartState(response, bytes));
    }

    [Fact]
    public void PredictFailure()
    {
        var response = new byte[516];
        Assert.Equal((int)DevicePowerState.Healthy, StorageDescriptorRead.ParsePredictFailure(response, 516));
        response[0] = 1;
        Assert.Equal((int)DevicePowerState.Critical, StorageDescriptorRead.ParsePredictFailure(response, 516));
        Assert.Null(StorageDescriptorRead.ParsePredictFailure(response, 515));
        Assert.Null(StorageDescriptorRead.ParsePredictFailure(response[..515], 516));
    }
}
