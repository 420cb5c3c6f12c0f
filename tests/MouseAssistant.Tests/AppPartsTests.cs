/*
 * Parts of the program's start that run off Windows: the installer's language hand-over file, and the
 * reading of device-change broadcasts and vendor input reports into event args. The message hooks
 * themselves need user32.
 */
using System.Buffers.Binary;
using System.Text;
using HidInput;
using HidTransaction;
using InstallerSetting;
using JsonIO;
using ReferenceSource;

namespace MouseAssistant.Tests;

public class AppPartsTests
{
    [Fact]
    public void BrokenInstallerSettingGivesDefaultAndIsDeleted()
    {
        string path = TestFiles.LocalAppData(@"\Programs\SYTEMEX\MouseAssistant\installer_setting.json");
        var io = new InstallerSettingIo(new JsonReader(TestFiles.Log), TestFiles.Log);

        // A file the installer left broken still gives a language, and can be deleted, also once gone.
        TestFiles.Write(path, "{ not json");
        Assert.True(io.IsExist());
        Assert.Equal(AppLanguage.en, io.GetInstallerSetting().Language);
        Assert.True(io.DeleteInstallerSetting());
        Assert.False(io.IsExist());
        Assert.True(io.DeleteInstallerSetting());
    }

    [Fact]
    public void DeviceBroadcastGivesThePathAsDeviceEnumerationListsIt()
    {
        const string listed = @"\\?\HID#VID_046D&PID_C077#7&1234abcd&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        var hid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        static byte[] Broadcast(int type, Guid guid, string name)
        {
            var text = Encoding.Unicode.GetBytes(name + "\0");
            var b = new byte[28 + text.Length];
            BinaryPrimitives.WriteInt32LittleEndian(b, b.Length);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), type);
            guid.ToByteArray().CopyTo(b, 12);
            text.CopyTo(b, 28);
            return b;
        }

        var e = DeviceBroadcast.Parse(Broadcast(5, hid, listed.ToUpperInvariant()));
        Assert.Equal((listed.ToUpperInvariant(), hid), (e!.InstancePath, e.ClassGuid));
        Assert.Null(DeviceBroadcast.Parse(Broadcast(2, hid, "COM3")));

        // The broadcast may spell the path in another case; the events carry the listed spelling.
        var paths = new InterfacePathTable();
        paths.Add([listed]);
        Assert.Equal(listed, paths.Find(e.InstancePath));
        Assert.Equal(listed, paths.Remove(e.InstancePath));
        Assert.Equal(e.InstancePath, paths.Remove(e.InstancePath));
    }

    [Fact]
    public void VendorReportsGiveButtonStateAndAppFunctionWords()
    {
        // RAWHID: two 13-byte reports (id, state, five words), an 11-byte one is too short for APP_FUNCTION_ID.
        static byte[] RawHid(int size, int count, params byte[][] reports)
        {
            var b = new byte[8 + size * count];
            BinaryPrimitives.WriteInt32LittleEndian(b, size);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), count);
            for (int i = 0; i < reports.Length; i++) reports[i].CopyTo(b, 8 + i * size);
            return b;
        }
        byte[] press = [1, 0x02, 0x40, 0x03, 0x01, 0x02, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 0x00];
        byte[] release = [1, 0x01, 0x40, 0x03, 0x01, 0x02, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF, 0x00];

        var events = VendorInputReport.Parse("path", RawHid(13, 2, press, release));
        Assert.Equal([(ushort)0x4002, (ushort)0x4001], events.Select(e => e.Function));
        Assert.Equal([(ushort)0x0103, 0xAA02, 0xCCBB, 0xEEDD, 0x00FF], events[0].Data);
        Assert.Equal("path", events[1].InstancePath);
        Assert.Empty(VendorInputReport.Parse("path", RawHid(11, 1, press[..11])));
        // A count past the end of the buffer gives only the reports that are there.
        var cut = RawHid(13, 1, press);
        cut[4] = 2;
        Assert.Single(VendorInputReport.Parse("path", cut));
    }
}
