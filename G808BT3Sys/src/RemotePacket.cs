using System.Text.Json.Serialization;

namespace G808BT3Sys;

/// <summary>
/// Represents a packet of values reported by a remote.
/// </summary>
public class RemotePacket {
	/// <summary>
	/// Gets or sets the remote serial number.
	/// </summary>
	public string SerialNumber { get; set; } = "";
	/// <summary>
	/// Gets or sets the decoded remote level for packet display.
	/// </summary>
	public int Level { get; set; }
	/// <summary>
	/// Gets or sets the remote level-mode label for packet display.
	/// </summary>
	public string LevelMode { get; set; } = "";
	/// <summary>
	/// Gets or sets the decoded remote volume value for packet display.
	/// </summary>
	public float Volume { get; set; }
	/// <summary>
	/// Gets or sets the volume-unit label for displaying the remote volume.
	/// </summary>
	public string VolumeUnits { get; set; } = "";
	/// <summary>
	/// Serializes the packet to JSON.
	/// </summary>
	/// <returns>The JSON text of the packet.</returns>
	public string Serialize() => System.Text.Json.JsonSerializer.Serialize(this);
}
