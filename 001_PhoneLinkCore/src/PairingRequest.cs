using System;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneLink.Core;

/// <summary>A pending pairing request awaiting a user decision.</summary>
public sealed class PairingRequest : System.IDisposable
{
	private readonly CancellationTokenSource _cancel = new();
	/// <summary>
	/// Continuations run asynchronously, so code awaiting the decision never runs inline on the
	/// thread that calls Approve or Cancel. The first TrySetResult wins and later calls are
	/// ignored.
	/// </summary>
	private readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);

	internal PairingRequest(string code, string deviceName, string model, string fingerprint)
	{
		Code = code;
		DeviceName = deviceName;
		Model = model;
		Fingerprint = fingerprint;
	}

	/// <summary>SAS code both sides compute.</summary>
	public string Code { get; }
	public string DisplayCode => PhoneLinkCrypto.FormatSas(Code);
	public string DeviceName { get; }
	public string Model { get; }
	public string Fingerprint { get; }
	public PairingOutcome? Outcome { get; internal set; }
	public void Approve() => _decision.TrySetResult(true);
	/// <summary>
	/// Approves only when both fingerprint and code match exactly. On a mismatch the request stays
	/// pending and false is returned.
	/// </summary>
	public bool Approve(string fingerprint, string code)
	{
		if (!string.Equals(Fingerprint, fingerprint, StringComparison.Ordinal) || !string.Equals(Code, code, StringComparison.Ordinal))
			return false;
		_decision.TrySetResult(true);
		return true;
	}
	public void Cancel() { _decision.TrySetResult(false); try { _cancel.Cancel(); } catch (ObjectDisposedException) { } }
	/// <summary>
	/// Disposing also rejects the request, so nothing awaiting the decision is left hanging.
	/// </summary>
	public void Dispose() { _decision.TrySetResult(false); try { _cancel.Dispose(); } catch (ObjectDisposedException) { } }

	public bool IsCanceled => _cancel.IsCancellationRequested;
	internal CancellationToken CancelToken => _cancel.Token;
	internal Task<bool> DecisionTask => _decision.Task;
	/// <summary>
	/// Reading Result here cannot block, because completion is checked first.
	/// </summary>
	internal bool IsApproved => _decision.Task.IsCompletedSuccessfully && _decision.Task.Result;
}
