using System.Runtime.InteropServices;

namespace Torrolix.Remote;

/// <summary>Puts the phone's input into Windows through SendInput.</summary>
public sealed class SendInputSink : IInputSink
{
    public void Move(int dx, int dy) => Send(Mouse(MOUSEEVENTF_MOVE, dx, dy, 0));

    public void Button(MouseButton b, bool down) => Send(Mouse(b switch
    {
        MouseButton.Left => down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP,
        MouseButton.Right => down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP,
        MouseButton.Middle => down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP,
        _ => throw new ArgumentOutOfRangeException(nameof(b)),
    }, 0, 0, 0));

    public void Wheel(int vertical, int horizontal)
    {
        var list = new List<INPUT>(2);
        if (vertical != 0) list.Add(Mouse(MOUSEEVENTF_WHEEL, 0, 0, vertical));
        if (horizontal != 0) list.Add(Mouse(MOUSEEVENTF_HWHEEL, 0, 0, horizontal));
        if (list.Count > 0) Send([.. list]);
    }

    // The scan code goes along for programs that read it rather than the virtual key.
    public void Key(ushort vk, bool down, bool extended) =>
        Send(Keyboard(vk, (ushort)MapVirtualKey(vk, MAPVK_VK_TO_VSC), (extended ? KEYEVENTF_EXTENDEDKEY : 0) | (down ? 0 : KEYEVENTF_KEYUP)));

    public void Text(string text)
    {
        var list = new List<INPUT>(text.Length * 2);
        foreach (char c in text.ReplaceLineEndings("\n"))
        {
            // A line break goes as the Enter key: many programs ignore a typed line-feed character.
            if (c == '\n') { list.Add(Keyboard(VK_RETURN, 0, 0)); list.Add(Keyboard(VK_RETURN, 0, KEYEVENTF_KEYUP)); }
            else { list.Add(Keyboard(0, c, KEYEVENTF_UNICODE)); list.Add(Keyboard(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP)); }
        }
        if (list.Count > 0) Send([.. list]);
    }

    static INPUT Mouse(uint flags, int dx, int dy, int data) =>
        new() { Type = INPUT_MOUSE, U = new() { Mi = new() { Dx = dx, Dy = dy, MouseData = data, Flags = flags } } };

    static INPUT Keyboard(ushort vk, ushort scan, uint flags) =>
        new() { Type = INPUT_KEYBOARD, U = new() { Ki = new() { Vk = vk, Scan = scan, Flags = flags } } };

    static void Send(params INPUT[] inputs)
    {
        // Nothing injected means Windows refused it: an elevated window or the secure desktop is in front.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == 0) throw new InputBlockedException();
    }

    const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4, MOUSEEVENTF_RIGHTDOWN = 0x8,
        MOUSEEVENTF_RIGHTUP = 0x10, MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40, MOUSEEVENTF_WHEEL = 0x800,
        MOUSEEVENTF_HWHEEL = 0x1000;
    const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4, MAPVK_VK_TO_VSC = 0;
    const ushort VK_RETURN = 0x0D;

    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint Type; public InputUnion U; }

    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion { [FieldOffset(0)] public MOUSEINPUT Mi; [FieldOffset(0)] public KEYBDINPUT Ki; }

    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int Dx, Dy, MouseData; public uint Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public nint ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint MapVirtualKey(uint code, uint mapType);
}
