using System.Buffers.Binary;
using System.Text;

namespace Torrolix.Remote;

/// <summary>
/// Thrown by an <see cref="IInputSink"/> when Windows refuses an injection (for example while an
/// elevated window has the focus). The input channel lifts everything and tells the phone.
/// </summary>
public sealed class InputBlockedException : Exception
{
    public InputBlockedException() : base("Input was blocked") { }
    public InputBlockedException(string message) : base(message) { }
}

/// <summary>
/// One phone's input: decodes the frames of its "remote.input" channel into sink calls and keeps
/// what it holds down, so <see cref="ReleaseAll"/> can lift exactly that.
/// </summary>
public sealed class InputController(IInputSink sink)
{
    // Frame payloads, numbers big-endian (type byte = InputFrame):
    //   Move 32:   int16 dx, int16 dy                                   (4 bytes)
    //   Button 33: byte button (1 left, 2 right, 3 middle), byte down (1) / up (0)   (2 bytes)
    //   Wheel 34:  int16 vertical, int16 horizontal                     (4 bytes)
    //   Key 35:    uint16 vk, byte down (1/0), byte extended (1/0)      (4 bytes)
    //   Text 36:   UTF-8 text, at least 1 byte
    // ReleaseAll 37 and Laser 38 are the channel's own, not decoded here.

    // One lock for the sink calls and the held sets, so a release-all from another thread never
    // interleaves with a frame, and the sets match what the PC holds.
    readonly object _gate = new();
    readonly HashSet<MouseButton> _buttons = [];
    readonly HashSet<(ushort Vk, bool Extended)> _keys = [];

    /// <summary>
    /// False for an unknown type or a short payload. An <see cref="InputBlockedException"/> from
    /// the sink passes through; a down that failed is not counted as held.
    /// </summary>
    public bool Apply(byte type, ReadOnlySpan<byte> payload)
    {
        switch (type)
        {
            case InputFrame.Move when payload.Length >= 4:
                lock (_gate) sink.Move(BinaryPrimitives.ReadInt16BigEndian(payload), BinaryPrimitives.ReadInt16BigEndian(payload[2..]));
                return true;
            case InputFrame.Button when payload.Length >= 2:
            {
                // Only the three named buttons; 0 is no button.
                if (payload[0] is < 1 or > 3) return false;
                var b = (MouseButton)payload[0];
                bool down = payload[1] != 0;
                lock (_gate)
                {
                    sink.Button(b, down);
                    if (down) _buttons.Add(b); else _buttons.Remove(b);
                }
                return true;
            }
            case InputFrame.Wheel when payload.Length >= 4:
                lock (_gate) sink.Wheel(BinaryPrimitives.ReadInt16BigEndian(payload), BinaryPrimitives.ReadInt16BigEndian(payload[2..]));
                return true;
            case InputFrame.Key when payload.Length >= 4:
                Press(BinaryPrimitives.ReadUInt16BigEndian(payload), payload[2] != 0, payload[3] != 0);
                return true;
            case InputFrame.Text when payload.Length >= 1:
            {
                string text = Encoding.UTF8.GetString(payload);
                lock (_gate) sink.Text(text);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// One key from a command rather than a frame. needsPower marks the media keys (play/pause,
    /// next, previous, stop): those are extended keys, so they go out with the extended flag.
    /// </summary>
    public void Key(ushort vk, bool down, bool needsPower = false) => Press(vk, down, needsPower);

    void Press(ushort vk, bool down, bool extended)
    {
        lock (_gate)
        {
            // The set changes only after the sink took the call, so a refused down is not held
            // and a refused up stays held for ReleaseAll.
            sink.Key(vk, down, extended);
            if (down) _keys.Add((vk, extended)); else _keys.Remove((vk, extended));
        }
    }

    /// <summary>
    /// Lifts every button and key this phone holds, and forgets them. Never throws for a refused
    /// injection: it runs from cleanup paths, and the rest must still be lifted.
    /// </summary>
    public void ReleaseAll()
    {
        lock (_gate)
        {
            foreach (var (vk, extended) in _keys)
            {
                try { sink.Key(vk, false, extended); } catch (InputBlockedException) { }
            }
            foreach (var b in _buttons)
            {
                try { sink.Button(b, false); } catch (InputBlockedException) { }
            }
            _keys.Clear();
            _buttons.Clear();
        }
    }
}
