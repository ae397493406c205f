using System;
using BrisaTec.Util;
using UnityEngine;
using XDebug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
	public abstract class FxNode : FxBase
	{
		//--------------------------------------------------------------------------
		[Serializable]
		public struct BeginTimePointT
		{
			//--------------------------------------------------------------------------
			public enum Type
			{
				RootBeginTime,      // The begin time is set relative to the owning fx root begin time
				ReferenceFxBeginTime,     // The begin time is set relative to the begin time of a fx chosen by the caller.
				ReferenceFxEndTime,     // The begin time is set relative to the end time of a different fx chosen by the caller.
			}

			//--------------------------------------------------------------------------
			public Type TimePointType;
			public float TimeDelta;
			public FxBase ReferenceFx;
		}

		//--------------------------------------------------------------------------
		[Serializable]
		public struct EndTimePointT
		{
			//--------------------------------------------------------------------------
			public enum Type
			{
				IntrinsicDuration,  // The end time is set relative to the begin time by the IntrinsicDuration
				SelfBeginTime,      // The end time is set relative to the fx own begin time by delta supplied by the caller.
				RootBeginTime,      // The end time is set relative to the begin time by delta supplied by the caller.
				ReferenceFxBeginTime,     // The end time is set relative to the begin time of a different fx chosen by the caller.
				ReferenceFxEndTime,     // The end time is set relative to the end time of a different fx chosen by the caller.
				Infinite,           // Never ends.
			}

			//--------------------------------------------------------------------------
			public Type TimePointType;
			public float TimeDelta;
			public FxBase ReferenceFx;
		}

		//--------------------------------------------------------------------------
		// The default begin time point is when our fx root node begins.
		public BeginTimePointT BeginTimePoint;

		// Define the ending time point for looping FX.
		// IntrinsicDuration is used with looping fx.  It should automatically end and finish with the root fx.
		// Others should generally be set to IntrinsicDuration.
		[Tooltip( "Define the ending time point for looping FX. Others should generally be set to IntrinsicDuration." )]
		public EndTimePointT EndTimePoint;

		//--------------------------------------------------------------------------
		// The intrinsic duration is relevant for defining FX with an expected duration such as 1 shot particle effects.
		public float IntrinsicDuration { get; set; }

		//--------------------------------------------------------------------------
		protected virtual bool OnInitializeNode() { return true; }

		protected override bool OnInitialize( FxRoot fxRoot )
		{
			if ( !base.OnInitialize( fxRoot ) )
			{
				XDebug.LogWarning( "Failed to initialize base in " + GameObjectUtil.HierarchyPath( gameObject ) );
				return false;
			}

			// Order matters: end time may be derived from BeginTime, so begin must resolve first.
			if ( !OnInitializeNode() || !resolveBeginTime() || !resolveEndTime() )
			{
				Status = StatusT.Error;
				return false;
			}

			return true;
		}

		//--------------------------------------------------------------------------
		private bool resolveBeginTime()
		{
			// Looping fx root and root children begin immediately.
			if ( BeginTimePoint.TimePointType == BeginTimePointT.Type.RootBeginTime )
			{
				// RootBeginTime is absolute relative to the root, so the delta alone is the begin
				// time.
				BeginTime = BeginTimePoint.TimeDelta;
			}
			else
			{
				if ( BeginTimePoint.ReferenceFx == null )
				{
					XDebug.LogWarning( "Invalid configuration for fx " + GameObjectUtil.HierarchyPath( gameObject ) + ". Begin time refers to null fx." );
					return false;
				}

				// Initialize referring fx.  They might refer to us or other fx possibly not initialized yet.
				if ( !BeginTimePoint.ReferenceFx.Initialize( FxRoot.FxParams ) )
					return false;

				if ( BeginTimePoint.TimePointType == BeginTimePointT.Type.ReferenceFxBeginTime )
				{
					BeginTime = BeginTimePoint.ReferenceFx.BeginTime + BeginTimePoint.TimeDelta;
				}
				else if ( BeginTimePoint.TimePointType == BeginTimePointT.Type.ReferenceFxEndTime )
				{
					// An infinite reference has no usable EndTime, so nothing can begin after it.
					if ( BeginTimePoint.ReferenceFx.IsInfinite )
					{
						XDebug.LogWarning( "Invalid configuration for fx " + GameObjectUtil.HierarchyPath( gameObject ) + ". Begin time refers to infinite fx." );
						return false;
					}
					BeginTime = BeginTimePoint.ReferenceFx.EndTime + BeginTimePoint.TimeDelta;
				}
				else
				{
					XDebug.LogWarning( string.Format( "Unhandled begin type point: {0} in {1}", BeginTimePoint.TimePointType, GameObjectUtil.HierarchyPath( gameObject ) ) );
					return false;
				}
			}

			return true;
		}

		//--------------------------------------------------------------------------
		private bool resolveEndTime()
		{
			// Reset so a repeated resolve never keeps a stale infinite flag or end time.
			IsInfinite = false;
			EndTime = 0;

			if ( EndTimePoint.TimePointType == EndTimePointT.Type.IntrinsicDuration )
			{
				// A negative IntrinsicDuration marks a never-ending fx, e.g. a loop; otherwise
				// begin 1 + duration 2 + delta 0.5 gives end 3.5.
				if ( IntrinsicDuration >= 0 )
					EndTime = BeginTime + IntrinsicDuration + EndTimePoint.TimeDelta;
				else
					IsInfinite = true;
			}
			else if ( EndTimePoint.TimePointType == EndTimePointT.Type.SelfBeginTime )
			{
				EndTime = BeginTime + EndTimePoint.TimeDelta;
			}
			else if ( EndTimePoint.TimePointType == EndTimePointT.Type.RootBeginTime )
			{
				// Root-relative, so the delta is the end time itself, not added to BeginTime.
				EndTime = EndTimePoint.TimeDelta;
			}
			else if ( EndTimePoint.TimePointType == EndTimePointT.Type.Infinite )
			{
				IsInfinite = true;
			}
			else
			{
				if ( EndTimePoint.ReferenceFx == null )
				{
					XDebug.LogWarning( "Invalid configuration for fx " + GameObjectUtil.HierarchyPath( gameObject ) + ". End time refers to null fx." );
					return false;
				}

				// Initialize referring fx.  They might refer to us or other fx possibly not initialized yet.
				if ( !EndTimePoint.ReferenceFx.Initialize( FxRoot.FxParams ) )
					return false;

				if ( EndTimePoint.TimePointType == EndTimePointT.Type.ReferenceFxBeginTime )
				{
					EndTime = EndTimePoint.ReferenceFx.BeginTime + EndTimePoint.TimeDelta;
				}
				else if ( EndTimePoint.TimePointType == EndTimePointT.Type.ReferenceFxEndTime )
				{
					// Ending with an infinite reference makes this fx infinite too, unlike begin
					// time, which fails.
					if ( EndTimePoint.ReferenceFx.IsInfinite )
						IsInfinite = true;
					else
						EndTime = EndTimePoint.ReferenceFx.EndTime + EndTimePoint.TimeDelta;
				}
				else
				{
					XDebug.LogWarning( "Unhandled end type point: " + GameObjectUtil.HierarchyPath( gameObject ) );
					return false;
				}
			}

			return true;
		}
	}
}
