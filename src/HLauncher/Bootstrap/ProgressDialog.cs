/*
 * Shows Windows task dialogs through comctl32's TaskDialogIndirect: a modal progress dialog whose
 * bar and text are polled from a shared State object, and a two-button retry/close prompt. Run
 * blocks the calling thread inside the native dialog, and its callback reads State on each timer
 * tick. Once State.Finished is set, the callback presses Cancel itself so the dialog closes. A
 * user click on Cancel before that invokes the caller's cancel action instead. AskRetry copies its
 * custom buttons into unmanaged memory for the call and releases them afterwards.
 */
using System.Runtime.InteropServices;

namespace HLauncher.Bootstrap;

// Minimal progress window built on TaskDialogIndirect with a same-process
// message callback; TDN_TIMER drives the periodic refresh of the progress bar
// and the status text.
internal sealed class ProgressDialog
{
    /// <summary>
    /// ID of the common Cancel button; the timer presses it to close the dialog once the work is
    /// done.
    /// </summary>
    private const int IdCancel = 2;

    private const uint TdfCallbackTimer = 0x800;
    private const uint TdfShowProgressBar = 0x200;
    private const uint TdfPositionRelativeToWindow = 0x1000;
    private const uint TdfSizeToContent = 0x1000000;
    private const uint TdcbfCancelButton = 8;

    private const uint WmUser = 0x400;
    private const uint TdmSetProgressBarPos = WmUser + 106;
    private const uint TdmSetProgressBarRange = WmUser + 105;
    private const uint TdmSetElementText = WmUser + 108;
    private const uint TdmClickButton = WmUser + 102;

    private const int TdeContent = 0;
    private const int TdnCreated = 0;
    private const int TdnButtonClicked = 2;
    private const int TdnTimer = 4;

    /// <summary>
    /// The bar's range is 0 to ProgressSteps, so its position is done expressed in thousandths of
    /// total.
    /// </summary>
    private const int ProgressSteps = 1000;

    /// <summary>
    /// Shared between the dialog and the code doing the work; the dialog only reads it. Done and
    /// Total are read through Interlocked.Read, while Finished and Text are volatile so each tick
    /// sees their latest values.
    /// </summary>
    public sealed class State
    {
        public long Done;
        public long Total;
        public volatile bool Finished;
        public volatile string Text = "";
    }

    [DllImport("comctl32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int TaskDialogIndirect(ref TaskDialogConfig config,
        out int button, IntPtr radio, IntPtr verification);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageW(IntPtr hwnd, uint msg, IntPtr wParam, string lParam);

    /// <summary>
    /// Blocks until the dialog closes and returns whether State.Finished was set by then; false
    /// means the user cancelled before completion.
    /// </summary>
    public static bool Run(string title, string instruction, State state, Action cancel)
    {
        // Text last sent to the dialog, so the content is resent only when State.Text changes.
        string lastText = "";
        TaskDialogCallback callback = (hwnd, msg, _, lParam, _) =>
        {
            switch (msg)
            {
                case TdnCreated:
                    // The range is packed with the minimum in the low word and the maximum in the
                    // high word: 1000 << 16 gives 0 to 1000.
                    SendMessageW(hwnd, TdmSetProgressBarRange, IntPtr.Zero,
                        (IntPtr)(ProgressSteps << 16));
                    break;
                case TdnTimer:
                    long total = Interlocked.Read(ref state.Total);
                    long done = Interlocked.Read(ref state.Done);
                    // Example: done 250 of total 4000 gives 250 * 1000 / 4000 = 62; a total of
                    // zero or less keeps the bar at 0.
                    SendMessageW(hwnd, TdmSetProgressBarPos,
                        (IntPtr)(total > 0 ? done * ProgressSteps / total : 0), IntPtr.Zero);
                    if (state.Text != lastText)
                    {
                        lastText = state.Text;
                        SendMessageW(hwnd, TdmSetElementText, (IntPtr)TdeContent, lastText);
                    }
                    // Pressing Cancel from code raises TdnButtonClicked, where the set Finished
                    // flag skips the cancel action; returning 0 then lets the dialog close.
                    if (state.Finished)
                        SendMessageW(hwnd, TdmClickButton, (IntPtr)IdCancel, IntPtr.Zero);
                    break;
                // Also reached for a user click; since the callback returns 0, the dialog closes
                // right after cancel() runs.
                case TdnButtonClicked:
                    if (!state.Finished)
                        cancel();
                    break;
            }
            return 0;
        };

        // An empty State.Text is replaced by a single space, so the dialog is created with a
        // content line that the timer later overwrites.
        var config = new TaskDialogConfig
        {
            cbSize = (uint)Marshal.SizeOf<TaskDialogConfig>(),
            dwFlags = TdfShowProgressBar | TdfCallbackTimer | TdfSizeToContent
                      | TdfPositionRelativeToWindow,
            dwCommonButtons = TdcbfCancelButton,
            pszWindowTitle = title,
            pszMainInstruction = instruction,
            pszContent = state.Text.Length > 0 ? state.Text : " ",
            hMainIcon = IntPtr.Zero,
            pfCallback = callback,
            cxWidth = 260
        };

        TaskDialogIndirect(ref config, out _, IntPtr.Zero, IntPtr.Zero);
        // The native dialog calls back into the delegate until TaskDialogIndirect returns; this
        // keeps the delegate reachable for that whole time.
        GC.KeepAlive(callback);
        return state.Finished;
    }

    /// <summary>
    /// Matches a native button entry: an ID plus a string marshaled as a Unicode pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct TaskDialogButton
    {
        public int nButtonID;
        public string pszButtonText;
    }

    private delegate int TaskDialogCallback(IntPtr hwnd, int msg,
        IntPtr wParam, IntPtr lParam, IntPtr data);

    /// <summary>
    /// The field order must match the native configuration structure, because the fields are laid
    /// out sequentially and cbSize gives the native side the structure's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    private struct TaskDialogConfig
    {
        public uint cbSize;
        public IntPtr hwndParent;
        public IntPtr hInstance;
        public uint dwFlags;
        public uint dwCommonButtons;
        public string pszWindowTitle;
        public IntPtr hMainIcon;
        public string pszMainInstruction;
        public string pszContent;
        public uint cButtons;
        public IntPtr pButtons;
        public int nDefaultButton;
        public uint cRadioButtons;
        public IntPtr pRadioButtons;
        public int nDefaultRadioButton;
        public string pszVerificationText;
        public string pszExpandedInformation;
        public string pszExpandedControlText;
        public string pszCollapsedControlText;
        public IntPtr hFooterIcon;
        public string pszFooter;
        public TaskDialogCallback? pfCallback;
        public IntPtr lpCallbackData;
        public uint cxWidth;
    }

    // Error dialog: [retry] [close]. Returns true for retry, false for close.
    public static bool AskRetry(string title, string instruction, string text,
                                string retry, string close)
    {
        const int IdRetry = 100, IdClose = 101;

        var buttons = new[]
        {
            new TaskDialogButton { nButtonID = IdRetry, pszButtonText = retry },
            new TaskDialogButton { nButtonID = IdClose, pszButtonText = close }
        };
        // Each button is written at offset i * stride into one block, giving the contiguous array
        // that pButtons points to.
        int buttonStride = Marshal.SizeOf<TaskDialogButton>();
        IntPtr pButtons = Marshal.AllocHGlobal(buttonStride * buttons.Length);
        try
        {
            for (int i = 0; i < buttons.Length; i++)
                Marshal.StructureToPtr(buttons[i], pButtons + i * buttonStride, false);

            var config = new TaskDialogConfig
            {
                cbSize = (uint)Marshal.SizeOf<TaskDialogConfig>(),
                dwFlags = TdfSizeToContent | TdfPositionRelativeToWindow,
                pszWindowTitle = title,
                pszMainInstruction = instruction,
                pszContent = text,
                cButtons = (uint)buttons.Length,
                pButtons = pButtons,
                nDefaultButton = IdRetry,
                pfCallback = (_, _, _, _, _) => 0,
                cxWidth = 260
            };
            TaskDialogIndirect(ref config, out int button, IntPtr.Zero, IntPtr.Zero);
            // Any result other than the retry ID, including closing the dialog, counts as close.
            return button == IdRetry;
        }
        finally
        {
            // DestroyStructure frees the string that StructureToPtr allocated for each
            // pszButtonText before the block itself is freed.
            for (int i = 0; i < buttons.Length; i++)
                Marshal.DestroyStructure<TaskDialogButton>(pButtons + i * buttonStride);
            Marshal.FreeHGlobal(pButtons);
        }
    }
}
