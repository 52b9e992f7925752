namespace TorreNex.Host.Remote;

/// <summary>The paired-device store's persistence slot.</summary>
public interface IRemoteDeviceStore
{
	/// <summary>
	/// Holds the paired devices as one JSON text that Save overwrites whole.
	/// </summary>
	string Load();
	void Save(string json);
}
