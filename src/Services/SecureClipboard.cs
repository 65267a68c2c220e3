using System.Text;
using System.Windows;

namespace ObnoTra.Services;

/// <summary>
/// Text copied the plain way lands in the clipboard history and, with cloud
/// clipboard on, is synced to other devices. Extra formats keep it out of
/// both, the way password managers do. Windows before 10 1809 ignores them;
/// only the normal copy is set there.
/// </summary>
public static class SecureClipboard
{
    public static void SetText(string text)
    {
        var data = new DataObject();
        data.SetText(text);
        // Each flag is a 4-byte DWORD of zero.
        data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
        data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
        // For this format a single zero byte is the value set.
        data.SetData("ExcludeClipboardContentFromMonitorProcessing",
            new MemoryStream(new byte[1]));
        // With false, the data is not kept on the clipboard after the application exits.
        Clipboard.SetDataObject(data, false);
    }
}
