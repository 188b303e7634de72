using System;
using System.Linq;

namespace Xenko.OpenXR
{
	public sealed partial class Session
	{
		/// <summary>
		/// Whether the runtime offers a stage reference space.
		/// </summary>
		private unsafe bool IsStageSupported()
		{
			xrEnumerateReferenceSpaces(NativePointer, 0, out var count, null).CheckError();
			var spaces = stackalloc ReferenceSpaceType[count];
			xrEnumerateReferenceSpaces(NativePointer, count, out count, spaces).CheckError();
			for (var i = 0; i < count; i++)
			{
				if (spaces[i] == ReferenceSpaceType.Stage)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Hands the frame begun with BeginFrame to the compositor. Layers points to layerCount layer
		/// headers (projection, quad or passthrough layers), which only need to live for this call.
		/// </summary>
		public unsafe void EndFrame(long displayTime, CompositionLayerBaseHeader** layers, int layerCount, EnvironmentBlendMode blendMode = EnvironmentBlendMode.Opaque)
		{
			var frameEndInfo = new FrameEndInfo
			{
				Type = StructureType.FrameEndInfo,
				Next = XR.FrameEndInfoLocalDimming,
				DisplayTime = displayTime,
				EnvironmentBlendMode = blendMode,
				LayerCount = layerCount,
				Layers = layers,
			};
			xrEndFrame(NativePointer, ref frameEndInfo).CheckError();
		}

		/// <summary>
		/// FB query results and META discovery results arrive in the same event layout; each kind is
		/// read back with its own call. Every anchor found is kept and announced with the request id.
		/// </summary>
		public unsafe void OnSpaceQueryResultsAvailable(EventDataSpaceDiscoveryResultsAvailable* eventData)
		{
			var requestId = eventData->RequestId;
			if (eventData->Type == StructureType.EventDataSpaceQueryResultsAvailable)
			{
				var results = SpaceQueryResults.Default;
				_retrieveSpaceQueryResults(NativePointer, requestId, ref results).CheckError();
				var buffer = new SpaceQueryResult[results.ResultsCapacityOutput];
				fixed (SpaceQueryResult* pointer = buffer)
				{
					results.ResultsCapacityInput = buffer.Length;
					results.Results = pointer;
					_retrieveSpaceQueryResults(NativePointer, requestId, ref results).CheckError();
				}
				foreach (var result in buffer.Take(results.ResultsCapacityOutput))
					AddRetrievedAnchor(result.Uuid, result.Space, requestId);
			}
			else
			{
				var results = SpaceDiscoveryResults.Default;
				_retrieveSpaceDiscoveryResults(NativePointer, requestId, ref results).CheckError();
				var buffer = new SpaceDiscoveryResult[results.ResultsCapacityOutput];
				fixed (SpaceDiscoveryResult* pointer = buffer)
				{
					results.ResultsCapacityInput = buffer.Length;
					results.Results = pointer;
					_retrieveSpaceDiscoveryResults(NativePointer, requestId, ref results).CheckError();
				}
				foreach (var result in buffer.Take(results.ResultsCapacityOutput))
					AddRetrievedAnchor(result.Uuid, result.Space, requestId);
			}
		}

		private void AddRetrievedAnchor(Guid uuid, IntPtr space, IntPtr requestId)
		{
			// Retrieved anchors come from storage; they are located once localised.
			if (!_spaces.Any(s => s.Uuid == uuid))
				_spaces.Add(new SpatialAnchor { Uuid = uuid, Space = space, Persistent = true });

			DefaultSpatialEntityEventArgs.Uuid = uuid;
			DefaultSpatialEntityEventArgs.RequestId = requestId;
			SpatialAnchorRetrieved?.Invoke(this, DefaultSpatialEntityEventArgs);
		}

		/// <summary>
		/// A tracker the runtime failed to set up is released, so the keyboard queries report none.
		/// </summary>
		public unsafe void OnDynamicObjectTrackerCreateResult(EventDataDynamicObjectTrackerCreateResult* eventData)
		{
			if (eventData->Handle == _dynamicObjectTracker && eventData->Result != Result.Success)
			{
				_destroyDynamicObjectTracker(_dynamicObjectTracker);
				_dynamicObjectTracker = IntPtr.Zero;
			}
		}
	}
}
