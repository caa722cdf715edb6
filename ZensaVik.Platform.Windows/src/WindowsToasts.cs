/*
 * Shows Windows notification cards by reaching the Windows Runtime notification classes through
 * raw COM. Show builds the toast XML, gets the notification manager's factory and creates a
 * notifier for the fixed app id. It then loads the XML into a Runtime XML document and hands a
 * notification made from it to the notifier. It returns false whenever no card is shown, so the
 * caller can use the tray balloon. Class-name strings made with HString.Of stay in a shared list
 * until Show's finally frees them.
 */
using System.Runtime.InteropServices;
using System.Security;
using ZensaVik.Core;

namespace ZensaVik.Platform.Windows;

/// <summary>Windows' own notification cards, for what happens while no window is open; where they can't be shown,
/// the tray balloon is used instead.</summary>
public static class WindowsToasts
{
    /// <summary>
    /// Only Windows 10 or later and the presence of the Start menu shortcut are checked, so Show
    /// can still fail afterwards.
    /// </summary>
    public static bool Available =>
        Environment.OSVersion.Version.Major >= 10
        && File.Exists(WindowsInstall.Folders.StartMenuShortcut);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string source, int length, out nint output);

    [DllImport("combase.dll")]
    static extern int WindowsDeleteString(nint output);

    [DllImport("combase.dll")]
    static extern int RoGetActivationFactory(nint classId, ref Guid iid, out nint factory);

    [DllImport("combase.dll")]
    static extern int RoActivateInstance(nint classId, out nint instance);

    // Windows Runtime classes reached through plain COM, with their interfaces described by hand below. A click
    // opens the link (protocol activation), so no activation handler is needed here.
    public static bool Show(NotificationText.Note note, string link)
    {
        if (!Available) return false;
        // Every inserted value is XML-escaped, so a title such as R&D becomes R&amp;D instead of
        // breaking the markup.
        var toast = "<toast launch=\"" + SecurityElement.Escape(link) + "\" activationType=\"protocol\">"
            + "<visual><binding template=\"ToastGeneric\">"
            + $"<text>{SecurityElement.Escape(note.Title)}</text><text>{SecurityElement.Escape(note.Body)}</text>"
            + "</binding></visual></toast>";

        // Raw interface pointers from out parameters, each owning one reference. Zero means not
        // obtained, so the finally releases only those that exist.
        nint manager = 0, notifier = 0, xmlObject = 0, xml = 0, notification = 0, produced = 0;
        try
        {
            var statics = typeof(IToastNotificationManagerStatics).GUID;
            Check(RoGetActivationFactory(HString.Of("Windows.UI.Notifications.ToastNotificationManager"),
                ref statics, out manager));
            // The runtime wrapper takes its own reference, and the raw pointer is still released
            // in the finally.
            var managerStatics = (IToastNotificationManagerStatics)Marshal.GetObjectForIUnknown(manager);
            using (var appId = new HString(PerUserInstaller.AppUserModelId))
                managerStatics.CreateToastNotifierWithId(appId.Handle, out notifier);
            var toastNotifier = (IToastNotifier)Marshal.GetObjectForIUnknown(notifier);
            // Not shown while Windows has notifications turned off for this app.
            try { toastNotifier.get_Setting(out var allowed); if (allowed != 0) return false; }
            catch (COMException) { /* no answer: try anyway */ }
            // The interface methods are not PreserveSig, so a failing result from LoadXml or
            // CreateToastNotification arrives as an exception and lands in the catch below.
            Check(RoActivateInstance(HString.Of("Windows.Data.Xml.Dom.XmlDocument"), out xmlObject));
            var document = (IXmlDocumentIO)Marshal.GetObjectForIUnknown(xmlObject);
            using (var text = new HString(toast)) document.LoadXml(text.Handle);
            var documentIo = new Guid("f7f3a506-1e87-42d6-bcfb-b8c809fa5494");
            // The notification is created from a second interface pointer on the same document
            // object. That pointer is asked for by its interface id and released with the others.
            Check(Marshal.QueryInterface(xmlObject, ref documentIo, out xml));
            var factory = typeof(IToastNotificationFactory).GUID;
            Check(RoGetActivationFactory(HString.Of("Windows.UI.Notifications.ToastNotification"),
                ref factory, out produced));
            var toastFactory = (IToastNotificationFactory)Marshal.GetObjectForIUnknown(produced);
            toastFactory.CreateToastNotification(xml, out notification);
            toastNotifier.Show(notification);
            return true;
        }
        catch (Exception error) when (error is COMException or InvalidCastException or DllNotFoundException or EntryPointNotFoundException)
        {
            Diag.Warn("Showing a Windows notification failed; using the tray balloon", error);
            return false;
        }
        finally
        {
            // Runs on success and failure alike. FreeCached then frees the class-name strings that
            // HString.Of made during this call.
            foreach (var obj in new[] { manager, notifier, xmlObject, xml, notification, produced })
                if (obj != 0) Marshal.Release(obj);
            HString.FreeCached();
        }
    }

    /// <summary>
    /// Negative HRESULTs are failures; zero and positive success codes pass.
    /// </summary>
    static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>Windows' own immutable string reference for activation, for the life of the call it is used in.</summary>
    sealed class HString : IDisposable
    {
        /// <summary>Used between activations only: released where the calls above are made.</summary>
        static readonly List<nint> cached = [];

        public nint Handle { get; }

        /// <summary>
        /// The length is counted in UTF-16 units, which is what s.Length gives.
        /// </summary>
        public HString(string s)
        {
            Check(WindowsCreateString(s, s.Length, out var handle));
            Handle = handle;
        }

        public void Dispose()
        {
            // A zero handle stands for an empty runtime string and is not freed.
            if (Handle != 0) WindowsDeleteString(Handle);
        }

        /// <summary>A constant's reference, kept until the activation it is used in has been made.</summary>
        public static nint Of(string s)
        {
            // Only the handle is kept, so it is freed by FreeCached, never by Dispose.
            var handle = new HString(s).Handle;
            cached.Add(handle);
            return handle;
        }

        public static void FreeCached()
        {
            foreach (var handle in cached) WindowsDeleteString(handle);
            cached.Clear();
        }
    }

    /// <summary>
    /// The method order here matches the Windows vtable, so the slot each call reaches depends on
    /// it. Reordering or removing a method would call the wrong slot.
    /// </summary>
    [ComImport, Guid("50ac103f-d235-4598-bbef-98fe4d1a3ad4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationManagerStatics
    {
        // The three inspectable methods first, in order, exactly as the class provides them.
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        void CreateToastNotifier(out nint notifier);
        void CreateToastNotifierWithId(nint applicationId, out nint notifier);
        void GetTemplateContent(int type, out nint content);
    }

    [ComImport, Guid("04124b20-82c6-4229-b109-fd9ed4662b53"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotificationFactory
    {
        // The three inspectable methods first, in order, exactly as the class provides them.
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        void CreateToastNotification(nint content, out nint notification);
    }

    [ComImport, Guid("75927b93-03f3-41ec-91d3-6e5bac1b38e7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IToastNotifier
    {
        // The three inspectable methods first, in order, exactly as the class provides them.
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        void Show(nint notification);
        void Hide(nint notification);
        void get_Setting(out int value);
    }

    [ComImport, Guid("6cd0e74e-ee65-4489-9ebf-ca43e87ba637"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IXmlDocumentIO
    {
        // The three inspectable methods first, in order, exactly as the class provides them.
        void GetIids(out int count, out nint iids);
        void GetRuntimeClassName(out nint name);
        void GetTrustLevel(out int level);
        void LoadXml(nint xml);
    }
}
