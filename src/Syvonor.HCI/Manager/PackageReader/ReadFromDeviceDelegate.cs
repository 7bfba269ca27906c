namespace Syvonor.HCI.Manager.PackageReader
{
	/// <summary>
	/// Callback from the package reader, to request the manager to read bytes from the device
	/// </summary>
	/// <param name="bytesToRead">Number of bytes to read, NOT including the type specifier (I'll add that myself)</param>
	/// <returns>Bytes read from the device</returns>
	public delegate byte[] ReadFromDeviceDelegate(int bytesToRead);
}
