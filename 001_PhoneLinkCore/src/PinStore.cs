using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>A phone this PC has paired with.</summary>
public sealed record PinnedDevice
{
	public string Fingerprint { get; init; } = "";
	public string Name { get; init; } = "";
	public string Model { get; init; } = "";
	public string App { get; init; } = "";
	public DateTimeOffset PairedAt { get; init; }
	public DateTimeOffset LastSeen { get; init; }
}

/// <summary>
/// The pinned phones, kept as JSON at path. The link's threads and the window thread both use it,
/// so every access takes the lock, and Changed is raised outside it.
/// </summary>
public sealed class PinStore
{
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
	private readonly string _path;
	private readonly object _gate = new();
	private readonly List<PinnedDevice> _pins;

	public PinStore(string path)
	{
		_path = path;
		_pins = Load(path);
	}

	public event Action? Changed;

	/// <summary>A snapshot; later changes don't show in it.</summary>
	public IReadOnlyList<PinnedDevice> All { get { lock (_gate) return _pins.ToArray(); } }

	public bool IsPinned(string fingerprint) { lock (_gate) return _pins.Exists(p => p.Fingerprint == fingerprint); }

	/// <summary>Pins the phone, replacing an earlier pin of the same fingerprint.</summary>
	public void Pin(PinnedDevice device)
	{
		var now = DateTimeOffset.UtcNow;
		Update(list =>
		{
			list.RemoveAll(p => p.Fingerprint == device.Fingerprint);
			list.Add(device with { PairedAt = now, LastSeen = now });
			return true;
		});
	}

	public void Unpin(string fingerprint) => Update(list => list.RemoveAll(p => p.Fingerprint == fingerprint) > 0);

	/// <summary>Marks a pinned phone as seen now, under the name it gave this time.</summary>
	public void Touch(string fingerprint, string name) => Update(list =>
	{
		int i = list.FindIndex(p => p.Fingerprint == fingerprint);
		if (i < 0) return false;
		list[i] = list[i] with { LastSeen = DateTimeOffset.UtcNow, Name = name.Length > 0 ? name : list[i].Name };
		return true;
	});

	private void Update(Func<List<PinnedDevice>, bool> change)
	{
		lock (_gate)
		{
			if (!change(_pins)) return;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
				var tmp = _path + ".tmp";
				File.WriteAllText(tmp, JsonSerializer.Serialize(_pins, Json));
				File.Move(tmp, _path, overwrite: true);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { PhoneLinkLog.Error("pins save", e); }
		}
		Changed?.Invoke();
	}

	private static List<PinnedDevice> Load(string path)
	{
		try
		{
			if (File.Exists(path))
				return JsonSerializer.Deserialize<List<PinnedDevice>>(File.ReadAllText(path), Json) ?? new();
		}
		catch (Exception e) { PhoneLinkLog.Error("pins load", e); }
		return new();
	}
}
