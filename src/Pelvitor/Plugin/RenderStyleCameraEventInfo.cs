/*
 * Wraps native-side render objects in managed classes: a render style, a camera and an entity
 * event info, each holding one implementation object in a readonly field and releasing it through
 * the Dispose pattern. Camera exposes projection, field of view, YMag, depth-of-field settings and
 * look-at vectors as properties that read and write straight through the pointer returned by
 * GetImpl, so no values are cached on the managed side. CopyFrom moves state from any ICamera
 * through that camera's public members.
 */
using System;
using System.Collections.Generic;
using Pelvitor.Plugin;
using System.Runtime.InteropServices;

namespace pelvitor.plugin
{
    unsafe class RenderStyle : IRenderStyle, IDisposable
    {
        /// <summary>
        /// Set once by the constructor and released by Dispose(true).
        /// </summary>
        private readonly Ren.RenderStyleImpl mImpl;

        public RenderStyle(Ren.RenderStyleImpl pImpl) { mImpl = pImpl; }

        /// <summary>
        /// Returns the held implementation object as a pointer to the render style.
        /// </summary>
        public pelvitor.render.IRenderStyle* getImpl() {
            return mImpl;
        }
        
        public void dmm() {
            
        }
        /// <summary>
        /// When pDisposing is true the held object is disposed inside a finally block; when false
        /// nothing is released. The bool is marshalled as one byte.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool pDisposing)
        {
            if (pDisposing)
            {
                try {
                } finally {
                    mImpl.Dispose();
                }
            }
        }
        /// <summary>
        /// Disposes the held object, then suppresses finalization for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    
    unsafe partial class Camera : ICamera, IDisposable
    {
        private readonly Cam.CameraImpl mImpl;

        /// <summary>
        /// Scalar settings go through this camera's property setters, then the three look-at
        /// vectors through GetLookAt and SetLookAt, so pOther can be any ICamera implementation.
        /// </summary>
        public virtual void CopyFrom(ICamera pOther)
        {
            Projection = pOther.Projection;
            Fov = pOther.Fov;
            YMag = pOther.YMag;
            DofEnabled = pOther.DofEnabled;
            DofDistance = pOther.DofDistance;
            DofAperture = pOther.DofAperture;
            GeVec3d eye;
            GeVec3d target;
            GeVec3d up;
            
            pOther.GetLookAt(out eye, out target, out up);
            SetLookAt(eye, target, up);
        }

        /// <summary>
        /// Each Camera creates and owns its own implementation object.
        /// </summary>
        public Camera() { mImpl = new Cam.CameraImpl(); }

        /// <summary>
        /// The native field holds an int, and the casts do not check it, so an int outside the
        /// enum's members passes through unchanged.
        /// </summary>
        public virtual CameraProjection Projection { get { return (CameraProjection)GetImpl()->projection; } set { GetImpl()->projection = (int)value; } }
        public virtual double Fov { get { return GetImpl()->fov; } set { GetImpl()->fov = value; } }
        public virtual double YMag { get { return GetImpl()->ymag; } set { GetImpl()->ymag = value; } }
        public virtual bool DofEnabled { get { return GetImpl()->dofEnabled; } set { GetImpl()->dofEnabled = value; } }
        public virtual double DofDistance { get { return GetImpl()->dofDistance; } set { GetImpl()->dofDistance = value; } }
        public virtual double DofAperture { get { return GetImpl()->dofAperture; } set { GetImpl()->dofAperture = value; } }
        public virtual void GetLookAt(out GeVec3d pEye, out GeVec3d pTarget, out GeVec3d pUp)
        {
            pelvitor.render.ICameraParams* impl = GetImpl();
            pEye = impl->eye;
            pTarget = impl->target;
            pUp = impl->up;
        }
        /// <summary>
        /// Stores the three vectors as given, with no normalization or validation.
        /// </summary>
        public virtual void SetLookAt(GeVec3d pEye, GeVec3d pTarget, GeVec3d pUp)
        {
            pelvitor.render.ICameraParams* impl = GetImpl();
            impl->eye = pEye;
            impl->target = pTarget;
            impl->up = pUp;
        }

        /// <summary>
        /// Every property and look-at call fetches the pointer again from mImpl here.
        /// </summary>
        internal pelvitor.render.ICameraParams* GetImpl()
        {
            return mImpl.get();
        }
        
        public void dmp() {
        }
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool pDisposing)
        {
            if (pDisposing)
            {
                try {
                } finally {
                    mImpl.Dispose();
                }
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        
    }
    
    
    unsafe class EntityEventInfoImpl : EntityEventInfo, IDisposable {
		/// <summary>
		/// Owned by this instance and disposed by Dispose(true).
		/// </summary>
		private readonly Execution.EventInfo mEvent;
		
		private List<string> mEntities;

		public EntityEventInfoImpl(Execution.EventInfo pEvent) { mEvent = pEvent; }
		
		public void dmu() {
		}
		#region IDisposable
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool pDisposing) {
			if (pDisposing)
			{
				try {
				} finally {
					mEvent.Dispose();
				}
			}
		}
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

	}
    
    
}
