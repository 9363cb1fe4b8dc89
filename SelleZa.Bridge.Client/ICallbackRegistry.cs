/*
 * Host callbacks that let HubClient answer camera requests. GetSnapshot, GetLiveStream and
 * AssemblyVersion are read inside HubClient's locked hub handlers, and GetSnapshotByMotionDetected
 * from SendImage.
 */
using SelleZa.Bridge.Domain.Models;

namespace SelleZa.Bridge.Client
{
	public interface ICallbackRegistry
	{
		string AssemblyVersion { get; set; }
		byte[] GetSnapshot(string cameraId);
		byte[] GetSnapshotByMotionDetected(string cameraId, string token = "");
		LiveStream GetLiveStream(string cameraId);
	}
}
