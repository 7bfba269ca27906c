namespace Syvonor.HCI.Manager.LoadBalancer
{
	/// <summary>
	/// Defines the behavior we expect from a buffer allocation strategy
	/// </summary>
	public interface IBufferAllocationStrategy
	{
		/// <summary>
		/// Tells the system to reallocate read buffers
		/// </summary>
		/// <param name="numberOfBuffers">Total number of buffers to allocate</param>
		/// <param name="highPriority">Number of high priority buffers to allocate</param>
		/// <param name="lowPriority">Number of low priority buffers to allocate</param>
		void ReallocateBuffers(
			int numberOfBuffers,
			int[] highPriority,
			int[] lowPriority);

		/// <summary>
		/// Tells the system to reallocate read buffers (for complete state storage device)
		/// </summary>
		/// <param name="numberOfBuffers">Total number of buffers to allocate</param>
		/// <param name="lowPriority">Number of low priority buffers to allocate</param>
		/// <param name="highPriority">Number of high priority buffers to allocate</param>
		/// <param name="highThroughputPriority">Number of high throughput buffers to allocate</param>
		void ReallocateBuffersCss(
			int numberOfBuffers,
			int[] lowPriority,
			int[] highPriority,
			int[] highThroughputPriority);
	}
}
