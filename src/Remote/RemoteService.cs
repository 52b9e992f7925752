using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace TorreNex.Host.Remote;

// Pairs phones with this host. Devices pair with a ten-character code the first time and
// keep a token afterwards; only a hash of each token is stored.
public sealed class RemoteService
{
  public enum PairOutcome { Paired, BadCode, TooManyDevices, Disabled }

  public sealed record DeviceInfo(string Id, string Name, DateTimeOffset Paired, DateTimeOffset LastSeen);
  public sealed record PairingInfo(string Code, DateTimeOffset ExpiresAt);

  public const int MaxDevices = 10;
  public const int MaxPairAttempts = 5;
  public static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);

  private sealed record Device(
    string Id, string Name, string Hash, DateTimeOffset Paired, DateTimeOffset LastSeen
  );

  private readonly Account.IEntitlements _account;
  private readonly IRemoteDeviceStore _store;
  private readonly TimeProvider _clock;
  private readonly Lock _gate = new();
  private List<Device>? _devices;
  private (string Code, DateTimeOffset ExpiresAt, int Attempts)? _pairing;

  // Characters someone reading 8-C-3 off a screen can't mix up.
  private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

  public RemoteService(Account.IEntitlements account, IRemoteDeviceStore store, TimeProvider? clock = null)
  {
    _account = account;
    _store = store;
    _clock = clock ?? TimeProvider.System;
  }

  public bool Enabled => _account.Has(Account.ProFeature.PhoneRemote);

  // A fresh code, replacing any pending one. The phone has ten minutes to type it.
  public PairingInfo StartPairing()
  {
    lock (_gate)
    {
      string code = new(RandomNumberGenerator.GetItems<char>(CodeAlphabet, 10));
      _pairing = (code, _clock.GetUtcNow() + PairingLifetime, 0);
      return new PairingInfo(code, _pairing.Value.ExpiresAt);
    }
  }

  public void CancelPairing()
  {
    lock (_gate)
      _pairing = null;
  }

  // The pending code while there is one, so it can still be shown without passing it around.
  public PairingInfo? Pairing
  {
    get
    {
      lock (_gate)
      {
        var pairing = ActivePairingLocked();
        return pairing is null ? null : new PairingInfo(pairing.Value.Code, pairing.Value.ExpiresAt);
      }
    }
  }

  // After too many wrong codes the pending one is dropped and a new one has to be started.
  public (PairOutcome Outcome, string? Token) Pair(string code, string name)
  {
    if (!Enabled)
      return (PairOutcome.Disabled, null);

    lock (_gate)
    {
      var pairing = ActivePairingLocked();
      if (pairing is null)
        return (PairOutcome.BadCode, null);

      string typed = (code ?? "").Trim().ToUpperInvariant();
      var expected = Encoding.UTF8.GetBytes(pairing.Value.Code);
      // FixedTimeEquals returns false when the lengths differ, so a typed code of the wrong length
      // counts as a wrong try like any other.
      if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(typed), expected))
      {
        // The fifth wrong code drops the pending one (attempts go 1 to 4, then null), so a guess
        // can never be tried more than five times per code.
        _pairing = pairing.Value.Attempts + 1 >= MaxPairAttempts
          ? null
          : pairing.Value with { Attempts = pairing.Value.Attempts + 1 };
        return (PairOutcome.BadCode, null);
      }

      var list = DevicesLocked();
      // The device limit is checked only after the code matches, and the code is left pending, so
      // the user can forget a device and pair again with the same code.
      if (list.Count >= MaxDevices)
        return (PairOutcome.TooManyDevices, null);

      // The code is spent; the phone that got it should not hold it.
      _pairing = null;
      string token = Base64Url(RandomNumberGenerator.GetBytes(32));
      var now = _clock.GetUtcNow();
      string deviceName = string.IsNullOrWhiteSpace(name) ? "Phone" : name.Trim();
      list.Add(
        new Device(
          Id: Base64Url(RandomNumberGenerator.GetBytes(9)),
          Name: deviceName.Length > 40 ? deviceName[..40] : deviceName,
          Hash: Hash(token),
          Paired: now,
          LastSeen: now
        )
      );
      SaveLocked();
      return (PairOutcome.Paired, token);
    }
  }

  // LastSeen is only written once every few minutes, not on every request, since the whole
  // list is saved each time.
  private static readonly TimeSpan LastSeenResolution = TimeSpan.FromMinutes(5);

  public DeviceInfo? Authenticate(string? token)
  {
    // Over-long tokens are rejected before hashing; a real token is 43 Base64Url characters (32
    // bytes).
    if (string.IsNullOrEmpty(token) || token.Length > 100)
      return null;
    var candidate = Encoding.ASCII.GetBytes(Hash(token));
    lock (_gate)
    {
      var list = DevicesLocked();
      for (int i = 0; i < list.Count; i++)
      {
        // Every stored hash is compared, with no early exit on a mismatch, so the time taken does
        // not reveal which entry was close.
        if (CryptographicOperations.FixedTimeEquals(candidate, Encoding.ASCII.GetBytes(list[i].Hash)))
        {
          var now = _clock.GetUtcNow();
          // Saving only when five minutes have passed keeps frequent requests from rewriting the
          // store each time.
          if (now - list[i].LastSeen >= LastSeenResolution)
          {
            list[i] = list[i] with { LastSeen = now };
            SaveLocked();
          }
          return Info(list[i]);
        }
      }
      return null;
    }
  }

  public IReadOnlyList<DeviceInfo> Devices()
  {
    lock (_gate)
      return [.. DevicesLocked().Select(Info)];
  }

  public bool Forget(string id)
  {
    lock (_gate)
    {
      if (DevicesLocked().RemoveAll(d => d.Id == id) == 0)
        return false;
      SaveLocked();
      return true;
    }
  }

  public void ForgetAll()
  {
    lock (_gate)
    {
      DevicesLocked().Clear();
      SaveLocked();
    }
  }

  // Expired codes are swept on read, so a timer is not needed just to clear them.
  private (string Code, DateTimeOffset ExpiresAt, int Attempts)? ActivePairingLocked()
  {
    // Expiry is inclusive: at exactly ExpiresAt the code is already gone.
    if (_pairing is { } p && p.ExpiresAt <= _clock.GetUtcNow())
      _pairing = null;
    return _pairing;
  }

  /// <summary>
  /// Loads once and then caches. A missing entry or unreadable JSON gives an empty list, and the
  /// next save overwrites what was stored.
  /// </summary>
  private List<Device> DevicesLocked()
  {
    if (_devices is not null)
      return _devices;
    try
    {
      string? json = _store.Load();
      _devices = json is null ? null : System.Text.Json.JsonSerializer.Deserialize<List<Device>>(json);
    }
    catch (System.Text.Json.JsonException)
    {
    }
    return _devices ?? (_devices = []);
  }

  private void SaveLocked()
  {
    // Serialised here rather than in the store so the store only ever sees one string.
    _store.Save(_devices is { Count: > 0 } ? System.Text.Json.JsonSerializer.Serialize(_devices) : null);
  }

  private static DeviceInfo Info(Device d) => new(d.Id, d.Name, d.Paired, d.LastSeen);

  // SHA-256 of an unguessable 32-byte token needs no salt and no iteration count.
  private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

  private static string Base64Url(byte[] bytes) =>
    Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
