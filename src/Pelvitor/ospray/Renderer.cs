/*
 * Drives an external OSPRay render process for the Pelvitor host: it keeps the renderer's
 * settings, exports the scene through an Exporter obtained from PluginMain, and turns the
 * process's output into framebuffers handed to the host callback. A render is active while
 * mExporter is non-null; StartRenderingInteractive sets it, and CleanUpRendering clears it,
 * disposes the update timer and ends the process. StartRendering blocks and polls every two
 * seconds, reporting progress as a host task, while a render in view is refreshed by a 200 ms
 * timer whose callback goes through PluginMain.Invoke. Each refresh reads the image file the
 * process wrote, blends in the background, optionally tone maps it and fills the shared image
 * buffer. Setters store values and, when a render is running, send light and render settings to it
 * at once; background and tone mapping values take effect on the next refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Pelvitor.Plugin;
using System.ServiceModel;
using System.Diagnostics;
using pelvitor.plugin;

namespace pelvitor.ospray {
    public partial class Renderer : IRenderer {
        /// <summary>
        /// Builds the camera and the setting descriptions the host shows, then loads default values
        /// through ResetSettings; no render process is started here.
        /// </summary>
        public Renderer(PluginMain pMain) {
            mMain = pMain;
            mCamera = new Camera();
            mProperties = new List<IProperty>();
            // The settings by key, in the order the settings window shows them.
            mProperties.Add(new Property("ospray:Basic:Priority", "Low priority"));
            // The trailing strings are the choice keys; SetPropertyValue compares against exactly
            // these texts, and GetChoicePropValue produces them from the current enum value.
            mProperties.Add(new Property("ospray:Basic:StoppingCondition", "Quality", "Preview", "Medium", "High", "Unlimited"));
            mProperties.Add(new Property("ospray:Bg:Type", "Background", "Color", "Transparent", "Panorama"));
            mProperties.Add(new Property("ospray:Bg:Color", "Background colour"));
            mProperties.Add(new Property("ospray:Bg:Pano", "Panorama file"));
            mProperties.Add(new Property("ospray:Light:HDRI:Enabled", "HDRI light"));
            mProperties.Add(new Property("ospray:Light:HDRI:File", "HDRI file"));
            mProperties.Add(new Property("ospray:Light:HDRI:Power", "HDRI power"));
            mProperties.Add(new Property("ospray:SunEnabled", "Sun"));
            mProperties.Add(new Property("ospray:SunColor", "Sun colour"));
            mProperties.Add(new Property("ospray:SunPower", "Sun power"));
            mProperties.Add(new Property("ospray:Azimuth", "Sun azimuth"));
            mProperties.Add(new Property("ospray:Altitude", "Sun altitude"));
            mProperties.Add(new Property("ospray:Basic:RayDepth", "Ray depth"));
            mProperties.Add(new Property("ospray:Output:HDR", "HDR output"));
            // SetPropertyValue maps Simple to Clamp, Drago to Drago03 and any other key to
            // Reinhard05; GetChoicePropValue maps them back.
            mProperties.Add(new Property("ospray:TM:Method", "Tone mapping", "Simple", "Drago", "Reinhard"));
            mProperties.Add(new Property("ospray:TM:DragoGamma", "Drago gamma"));
            mProperties.Add(new Property("ospray:TM:DragoExposure", "Drago exposure"));
            mProperties.Add(new Property("ospray:TM:ReinhardIntensity", "Reinhard intensity"));
            mProperties.Add(new Property("ospray:TM:ReinhardContrast", "Reinhard contrast"));
            mProperties.Add(new Property("ospray:Lines:Enabled", "Render lines"));
            mProperties.Add(new Property("ospray:Lines:WidthFactor", "Line width factor"));

            // ResetSettings also creates mRenderSettings, which the PathtracingDepth getter reads,
            // so it has to run before any property is queried.
            ResetSettings();
        }

        // return the name of the rendering algorithm. this will be displayed in the ui.
        public virtual string Name {
            get { return "OSPRay"; }
        }

        // return a description of the rendering algorithm. this will be displayed in the ui.
        public virtual string Description {
            get { return "OSPRay"; }
        }

        // this will be called by pelvitor to get the camera that should be used for the next render task.
        public virtual ICamera Camera {
            // The same Camera instance is returned on every call; StartRenderingInteractive
            // exports it when a render starts.
            get { return mCamera; }
        }

        // this is called by pelvitor.
        public virtual IRenderCallback Callback {
            // The host may leave this null; the progress and framebuffer calls check for null
            // before using it.
            get { return mCallback; }
            set { mCallback = value; }
        }

        // start rendering an image with the specified dimensions.
        public virtual void StartRendering(int pWidth, int pHeight) {
            // Clears a stop request left over from an earlier render, so the polling loop below
            // does not end this one at its first pass.
            mFinishRendering = false;

            // start interactive rendering
            StartRenderingInteractive(pWidth, pHeight, false);

            // make it a task task
            if (Callback != null) {
                // With Unlimited the task gets 0 steps and no progress is sent (see the check
                // further down); otherwise progress is counted on a scale of 100000.
                int numRenderSteps = (mStoppingCondition == QualityStoppingCondition.Unlimited) ? 0 : 100000;

                // this call is used to notify the ui about the progress of our task
                // it also allows then to abort our task
                Callback.StartRenderTask(numRenderSteps, 1, 1);
            }
            // Blocks the calling thread until mExporter becomes null, which happens only through
            // CleanUpRendering, reached via FinishRenderingImpl or the catch below.
            try {
                int percentage = 0;
                while (mExporter != null) {
                    // The image and progress are polled every two seconds, so a stop request can
                    // take up to that long to be seen here.
                    Thread.Sleep(2000);

                    // Throws CommunicationException when the process has exited, which the catch
                    // below turns into an orderly end.
                    CheckOSPRayProcess();
                    UpdateImage(null);

                    // The field is read once into a local so the null check and the calls use the
                    // same object even if cleanup clears the field in the meantime.
                    Exporter expo = mExporter;
                    if (expo != null && expo.GetOSPRay() != null) {
                        // The progress is treated as a fraction from 0 to 1.
                        float f = expo.GetOSPRay().GetRenderProgress();
                        // Eases the progress so it moves quickly at first: f = 0.5 gives 1 - 0.5^3
                        // = 0.875, i.e. 87500 steps; f = 1 stays at 1.
                        f = 1 - (float)Math.Pow(1 - f, 3);
                        int newPercentage = (int)(f * 100000.0);
                        // The reported progress never moves backwards, even if the process reports
                        // a lower value on a later poll.
                        if (newPercentage <= percentage)
                            newPercentage = percentage;
                        percentage = newPercentage;

                        if (Callback != null && mStoppingCondition != QualityStoppingCondition.Unlimited) {
                            Callback.UpdateTaskProgress(percentage);
                        }
                        // Ends the render when the eased progress reaches 99999 of 100000 or after
                        // FinishRendering set the flag; FinishRenderingImpl clears mExporter,
                        // which ends the loop.
                        if (percentage >= 99999 || mFinishRendering) {
                            FinishRenderingImpl();
                        }
                    }
                }
            }
            catch (Exception e) when (IsLostProcessError(e)) {
                // Only this catch prints this message; the stack trace follows on the next line.
                Console.WriteLine("catched communication error in StartRendering");
                Console.WriteLine(e.ToString());
                // Clears the framebuffer, drops the exporter and ends the process before the host
                // is told the render is over.
                CleanUpRendering();

                // Reports the render as finished, passing true, after the process was lost.
                Callback.FinishedRendering(true);
            }

        }

        // (re-)start interactive rendering. if an update timer is needed, set the parameter to true.
        public void StartRenderingInteractive(int pWidth, int pHeight, bool pUpdateTimer) {
            // A render is already running; it is left as it is, and the new size and timer request
            // are ignored.
            if (mExporter != null)
                return;

            // Stays true unless the process confirms the start, so any early return path (no
            // exporter, no process, a non-zero export status, an exception) cleans up in the
            // finally block.
            bool needsCleanup = true;
            try {
                // The line settings are handed over before ExportForRendering; their setters only
                // store values, so a change takes effect on the next start.
                Exporter exp = mMain.CreateProcessAndExporter();

                exp.SetPolylineRendering(mPolylineRenderingEnabled);
                exp.SetPolylineWidthFactor(mPolylineWidthFactor);

                mExporter = exp;
                Process process = mMain.GetOSPRayProcess();

                if (mExporter != null && process != null) {
                    // Idle when low priority is set, Normal otherwise.
                    process.PriorityClass = GetProcessPriority();

                    // export
                    uint status = mExporter.ExportForRendering();
                    IOSPRay ospray = mExporter.GetOSPRay();

                    if (ospray != null && status == 0) {
                        // export camera
                        mExporter.ExportCamera(Camera);

                        // export ambient light
                        mExporter.UpdateAmbientLight();

                        // enable HDRI ?
                        mExporter.UpdateHDRILight(mHDRIEnabled, mHDRIFile, mHDRIPower);

                        // enable sun?
                        // The sun is only added when enabled; there is no RemoveSunLight call here
                        // because the scene was just exported from scratch.
                        if (mSunEnabled) {
                            mExporter.UpdateSunLight(mSunColor, mSunPower, mSunAzimuth, mSunAltitude);
                        }

                        // Resolution and render settings are set before the process starts
                        // rendering; mRenderSettings is the same object the setters change and
                        // send again later.
                        ospray.SetRenderResolution(pWidth, pHeight);
                        ospray.SetRenderSettings(mRenderSettings);

                        // Recorded for ImageWidth and ImageHeight; the image size used by
                        // UpdateImage comes from the process's image instead.
                        mImageWidth = pWidth;
                        mImageHeight = pHeight;

                        // needsCleanup becomes false only when StartRendering on the process
                        // returns true.
                        needsCleanup = !ospray.StartRendering();
                    }
                }

                // If the render did not start, the finally block below stops and disposes this
                // timer again right away.
                if (pUpdateTimer) {
                    TimerCallback tc = new TimerCallback(OnImageUpdateTimer);

                    // Fires first after 200 ms and then every 200 ms on a thread pool thread;
                    // OnImageUpdateTimer hands the work to PluginMain.Invoke.
                    mImageUpdateTimer = new System.Threading.Timer(tc, null, UPDATE_INTERVAL, UPDATE_INTERVAL);
                }
            }
            catch (Exception e) {
                // The error is reported and not rethrown; needsCleanup is still true, so the
                // finally block ends the process.
                mMain.HandleError(e);
            }
            finally {
                if (needsCleanup) {
                    CleanUpRendering();
                }
            }
        }
        // pause the currently running render task.
        public virtual void PauseRendering() {
            // Does nothing when no render is running.
            IOSPRay ospray = mExporter == null ? null : mExporter.GetOSPRay();

            if (ospray != null) {
                // The timer is stopped before the process pauses, so no refresh runs against a
                // paused render.
                Timer t = mImageUpdateTimer;
                if (t != null)
                    t.Change(Timeout.Infinite, Timeout.Infinite);

                ospray.PauseRendering();
            }
        }

        // continue the rendering process after pausing
        public virtual void ContinueRendering() {
            IOSPRay ospray = mExporter == null ? null : mExporter.GetOSPRay();

            if (ospray != null) {
                // The process resumes before the timer restarts, so the first refresh after 200 ms
                // sees a running render.
                ospray.ContinueRendering();
                Timer t = mImageUpdateTimer;
                if (t != null)
                    t.Change(UPDATE_INTERVAL, UPDATE_INTERVAL);
            }
        }

        // stop the rendering process
        public virtual void FinishRendering() {
            // Read into a local so a concurrent cleanup cannot clear the field between the check
            // and the call.
            Exporter exp = mExporter;
            if (exp != null)
                exp.AbortExport();

            // The StartRendering loop sees this flag on its next poll, up to two seconds later,
            // and then stops and cleans up.
            mFinishRendering = true;
            // Rendering in view (the one with the image update timer) has no render loop to see
            // the flag, so it stops here.
            if (mImageUpdateTimer != null)
                FinishRenderingImpl();
        }

        // get a certain property value
        // all keys have the form "<renderer-name> : <property-name>"
        public virtual PropertyValue GetPropertyValue(string pKey) {
            // Keys are compared exactly; an unknown key returns null. The ray depth is read from
            // mRenderSettings, and HDR output is reported as the inverse of mTMEnabled.
            if (pKey.Equals("ospray:Basic:Priority")) // low priority for ospray
            {
                return new BoolPropertyValue(mLowPriority);
            } else if (pKey.Equals("ospray:Basic:StoppingCondition")) // when to stop rendering
	        {
                return GetChoicePropValue(mStoppingCondition);
            } else if (pKey.Equals("ospray:Bg:Type")) // background
            {
                return GetChoicePropValue(mBGType);
            } else if (pKey.Equals("ospray:Bg:Color")) // background color
            {
                return new ColorPropertyValue(mBGColor);
            } else if (pKey.Equals("ospray:Bg:Pano")) // background panorama file
            {
                return new StringPropertyValue(mBGPanoImgFile);
            } else if (pKey.Equals("ospray:Light:HDRI:Enabled")) // hdri light enabled?
            {
                return new BoolPropertyValue(mHDRIEnabled);
            } else if (pKey.Equals("ospray:Light:HDRI:File")) // hdri file
            {
                return new StringPropertyValue(mHDRIFile);
            } else if (pKey.Equals("ospray:Light:HDRI:Power")) // hdri power
            {
                return new DoublePropertyValue(mHDRIPower);
            } else if (pKey.Equals("ospray:SunEnabled")) // sun enabled?
            {
                return new BoolPropertyValue(mSunEnabled);
            } else if (pKey.Equals("ospray:SunColor")) // sun color
            {
                return new ColorPropertyValue(mSunColor);
            } else if (pKey.Equals("ospray:SunPower")) // sun power
            {
                return new DoublePropertyValue(mSunPower);
            } else if (pKey.Equals("ospray:Azimuth")) // sun azimuth
            {
                return new DoublePropertyValue(mSunAzimuth);
            } else if (pKey.Equals("ospray:Altitude")) // sun altitude
            {
                return new DoublePropertyValue(mSunAltitude);
            } else if (pKey.Equals("ospray:Basic:RayDepth")) // ray path depth
            {
                return new IntPropertyValue(mRenderSettings.PathtracingDepth);
            } else if (pKey.Equals("ospray:Output:HDR")) // enable hdr response correction?
            {
                // HDR output on means tone mapping off, and the reverse.
                return new BoolPropertyValue(!mTMEnabled);
            } else if (pKey.Equals("ospray:TM:Method")) // tone mapping method
            {
                return GetChoicePropValue(mTMType);
            } else if (pKey.Equals("ospray:TM:DragoGamma")) // tm drago gamma
            {
                return new DoublePropertyValue(mTMDragoGamma);
            } else if (pKey.Equals("ospray:TM:DragoExposure")) // tm drago exposure
            {
                return new DoublePropertyValue(mTMDragoExposure);
            } else if (pKey.Equals("ospray:TM:ReinhardIntensity")) // tm reinhard intensity
            {
                return new DoublePropertyValue(mTMReinhardIntensity);
            } else if (pKey.Equals("ospray:TM:ReinhardContrast")) // tm reinhard contrast
            {
                return new DoublePropertyValue(mTMReinhardContrast);
            } else if (pKey.Equals("ospray:Lines:Enabled")) // curve rendering enabled?
            {
                return new BoolPropertyValue(mPolylineRenderingEnabled);
            } else if (pKey.Equals("ospray:Lines:WidthFactor")) // polyline width factor
            {
                return new DoublePropertyValue(mPolylineWidthFactor);
            }

            return null;
        }

        // set a certain property value
        // all keys have the form "<renderer-name> : <property-name>"
        public virtual void SetPropertyValue(string pKey, PropertyValue pValue) {
            // Each branch casts pValue to the type its key expects, so a value of another type
            // throws InvalidCastException; unknown keys are ignored. Most branches go through the
            // property setters, which skip unchanged values and update a running render.
            if (pKey.Equals("ospray:Basic:Priority")) // low priority for ospray
            {
                LowPriority = ((BoolPropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:Basic:StoppingCondition")) // when to stop rendering
	        {
                // A choice key other than the four listed leaves the stopping condition as it is.
                string key = ((ChoicePropertyValue) pValue).Key;
                if (key == "Preview") {
                    StoppingCondition = QualityStoppingCondition.Preview;
                } else if (key == "Medium") {
                    StoppingCondition = QualityStoppingCondition.Medium;
                } else if (key == "High") {
                    // Does by hand what the StoppingCondition setter does for High: sets the
                    // threshold to 0.2 and sends the settings to a running process.
                    if (QualityStoppingCondition.High != mStoppingCondition) {
                        mStoppingCondition = QualityStoppingCondition.High;

                        RenderSettings settings = mRenderSettings;
                        settings.VarianceThreshold = 0.2f;

                        Exporter expo = mExporter;
                        IOSPRay ospray = (expo == null) ? null : expo.GetOSPRay();
                        if (ospray != null) {
                            ospray.SetRenderSettings(settings);
                        }
                    }
                } else if (key == "Unlimited") {
                    StoppingCondition = QualityStoppingCondition.Unlimited;
                }
            } else if (pKey.Equals("ospray:Bg:Type")) // background
            {
                string key = ((ChoicePropertyValue) pValue).Key;
                if (key == "Color") {
                    // Same effect as the BGType setter: the cached panorama is dropped so
                    // UpdateImage rebuilds it when needed.
                    if (BackgroundType.Color != mBGType) {
                        mBGType = BackgroundType.Color;
                        mBackgroundImage = null;
                    }
                } else if (key == "Transparent") {
                    BGType = BackgroundType.Transparent;
                } else if (key == "Panorama") {
                    BGType = BackgroundType.Panorama;
                }
            } else if (pKey.Equals("ospray:Bg:Color")) // background color
            {
                BGColor = ((ColorPropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:Bg:Pano")) // background panorama file
            {
                BGPanoImgFile = ((StringPropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:Light:HDRI:Enabled")) // hdri light enabled?
            {
                HDRIEnabled = ((BoolPropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:Light:HDRI:File")) // hdri file
            {
                HDRIFile = ((StringPropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:Light:HDRI:Power")) // hdri power
            {
                HDRIPower = ((DoublePropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:SunEnabled")) // sun enabled?
            {
                SunEnabled = ((BoolPropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:SunColor")) // sun color
            {
                SunColor = ((ColorPropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:SunPower")) // sun power
            {
                double power = ((DoublePropertyValue) pValue).Value;
                // Negative power becomes 0, e.g. -2 gives 0; NaN also gives 0 because 0 < NaN is
                // false.
                power = (0 < power) ? power : 0;
                SunPower = power;
            } else if (pKey.Equals("ospray:Azimuth")) // sun azimuth
            {
                double azimuth = ((DoublePropertyValue) pValue).Value;
                // Limits the azimuth to -360..360: 400 gives 360 and -500 gives -360.
                azimuth = (azimuth < 360) ? ((azimuth > -360) ? azimuth : -360) : 360;
                SunAzimuth = azimuth;
            } else if (pKey.Equals("ospray:Altitude")) // sun altitude
            {
                double altitude = ((DoublePropertyValue) pValue).Value;
                // Limits the altitude to -90..90: 120 gives 90 and -100 gives -90.
                altitude = (altitude < 90) ? ((altitude > -90) ? altitude : -90) : 90;
                SunAltitude = altitude;
            } else if (pKey.Equals("ospray:Basic:RayDepth")) // ray path depth
            {
                int val = ((IntPropertyValue) pValue).Value;
                // Limits the depth to 1..100: 0 gives 1 and 250 gives 100; the PathtracingDepth
                // setter itself does not limit.
                val = (val < 100) ? ((val > 1) ? val : 1) : 100;
                PathtracingDepth = val;
            } else if (pKey.Equals("ospray:Output:HDR")) // enable hdr response correction?
            {
                bool enable = ((BoolPropertyValue)pValue).Value;
                // The host's setting is HDR output, stored inverted as the tone mapping flag.
                mTMEnabled = !enable;
            } else if (pKey.Equals("ospray:TM:Method")) // tone mapping method
            {
                string key = ((ChoicePropertyValue)pValue).Key;

                // Any key other than Simple or Drago selects Reinhard.
                if (key == "Simple")
                    mTMType = ToneMappingOperator.Clamp;
                else if (key == "Drago")
                    mTMType = ToneMappingOperator.Drago03;
                else
                    mTMType = ToneMappingOperator.Reinhard05;
            } else if (pKey.Equals("ospray:TM:DragoGamma")) // tm drago gamma
            {
                // The tone mapping values are only stored; UpdateImage reads them on the next
                // refresh, so no process call is needed.
                mTMDragoGamma = ((DoublePropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:TM:DragoExposure")) // tm drago exposure
            {
                mTMDragoExposure = ((DoublePropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:TM:ReinhardIntensity")) // tm reinhard intensity
            {
                mTMReinhardIntensity = ((DoublePropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:TM:ReinhardContrast")) // tm reinhard contrast
            {
                mTMReinhardContrast = ((DoublePropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:Lines:Enabled")) // curve rendering enabled?
            {
                // Stored only; the exporter receives the line settings at the next
                // StartRenderingInteractive.
                PolylineRenderingEnabled = ((BoolPropertyValue)pValue).Value;
            } else if (pKey.Equals("ospray:Lines:WidthFactor")) // polyline width factor
            {
                PolylineWidthFactor = ((DoublePropertyValue)pValue).Value;
            }
        }

        // get the state of a certain property
        // you can use this to enable/disable more
        // exotic propery settings
        public virtual PropertyState GetPropertyState(string pKey) {
            // A setting is reported Disabled when the current choices make it have no effect, e.g.
            // with a transparent background the key ospray:Bg:Color gets Disabled; every other key
            // gets Default.
            bool noColorBg = mBGType != BackgroundType.Color;
            bool noPanoBg = mBGType != BackgroundType.Panorama;
            bool sunOff = !mSunEnabled;
            bool hdriOff = !mHDRIEnabled;

            // Each flag is true only when its condition holds and the key is one of the settings
            // it governs.
            bool colorKeyOff = (noColorBg && pKey.Equals("ospray:Bg:Color"));
            bool panoKeyOff = (noPanoBg && pKey.Equals("ospray:Bg:Pano"));
            bool sunKeyOff = (sunOff && (pKey.Equals("ospray:SunColor") || pKey.Equals("ospray:SunPower") || pKey.Equals("ospray:Azimuth") || pKey.Equals("ospray:Altitude")));
            bool hdriKeyOff = (hdriOff && (pKey.Equals("ospray:Light:HDRI:File") || pKey.Equals("ospray:Light:HDRI:Power")));
            bool bgLightsOff = colorKeyOff || panoKeyOff || sunKeyOff || hdriKeyOff;

            bool off;
            // With tone mapping on, the Drago or Reinhard parameters are disabled unless their own
            // operator is selected, in addition to the background and light rules.
            if (mTMEnabled) {
                bool dragoOff = bgLightsOff || ((mTMType != ToneMappingOperator.Drago03) && (pKey.Equals("ospray:TM:DragoGamma") || pKey.Equals("ospray:TM:DragoExposure")));
                bool reinhardOff = (mTMType != ToneMappingOperator.Reinhard05) && (pKey.Equals("ospray:TM:ReinhardIntensity") || pKey.Equals("ospray:TM:ReinhardContrast"));
                off = dragoOff || reinhardOff;
            }
            else {
                // With tone mapping off, the background and light rules apply, plus the exact key
                // ospray:TM.
                off = bgLightsOff || pKey.Equals("ospray:TM");
            }

            return off == false ? PropertyState.Default : PropertyState.Disabled;
        }

        // restore settings to default values
        public virtual void ResetSettings() {
            // Only fields are set here; nothing is sent to a running process, and mRenderSettings
            // is replaced by a new object.
            mLowPriority = true;
            mStoppingCondition = QualityStoppingCondition.Medium;
            mBGType = BackgroundType.Color;
            mBGColor = Color.White;
            mBGPanoImgFile = "";
            mHDRIEnabled = false;
            mHDRIFile = "";
            mHDRIPower = 1.0;
            mPolylineRenderingEnabled = false;
            mPolylineWidthFactor = 40.0;
            mSunEnabled = false;
            mSunColor = Color.White;
            mSunPower = 1.0;
            mSunAzimuth = 180.0;
            mSunAltitude = 45.0;

            RenderSettings settings = new RenderSettings();
            mRenderSettings = settings;

            settings.PathtracingDepth = 6;
            // The condition was set to Medium just above, so this selects 0.4; the mapping is the
            // same one as the StoppingCondition setter uses.
            switch (mStoppingCondition) {
                case QualityStoppingCondition.Preview:
                    settings.VarianceThreshold = 1.5f;
                    break;
                case QualityStoppingCondition.Medium:
                    settings.VarianceThreshold = 0.4f;
                    break;
                case QualityStoppingCondition.High:
                    settings.VarianceThreshold = 0.2f;
                    break;
                default:
                    settings.VarianceThreshold = 0.0f;
                    break;
            }

            mTMEnabled = true;
            mTMType = ToneMappingOperator.Drago03;
            mTMDragoGamma = 1.5;
            mTMDragoExposure = 0.0;
            mTMReinhardIntensity = 0.0;
            mTMReinhardContrast = 0.0;
        }

        /// <summary>
        /// Resumes refreshes of a render in view; without a timer, i.e. no render in view, nothing
        /// happens.
        /// </summary>
        public void StartRenderUpdates() {
            Timer timer = mImageUpdateTimer;
            if (timer != null)
                timer.Change(UPDATE_INTERVAL, UPDATE_INTERVAL);
        }
        /// <summary>
        /// Suspends refreshes without stopping the render; the timer is kept so StartRenderUpdates
        /// can resume it.
        /// </summary>
        public void StopRenderUpdates() {
            Timer timer = mImageUpdateTimer;
            if (timer != null)
                timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Returns the buffer last handed to the host; it is null before the first refresh and
        /// after cleanup, and is replaced when the needed size changes.
        /// </summary>
        public byte[] GetImageBuffer() {
            return mImageBuffer;
        }

        /// <summary>
        /// Returns the live settings object, so changes made to it are included the next time it is
        /// sent to the process.
        /// </summary>
        public RenderSettings GetRenderSettings() {
            return mRenderSettings;
        }

        public bool LowPriority {
            get {
                return mLowPriority;
            }

            set {
                // Only a change acts; the priority of a running process is adjusted at once, and
                // an exited process is skipped.
                if (value != mLowPriority) {
                    mLowPriority = value;
                    Process process = mMain.GetOSPRayProcess();
                    if (process != null && !process.HasExited) {
                        process.PriorityClass = mLowPriority ? ProcessPriorityClass.Idle : ProcessPriorityClass.Normal;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the condition to a variance threshold: Preview 1.5, Medium 0.4, High 0.2 and
        /// Unlimited 0, and sends it to a running process. The host task's step count is fixed when
        /// StartRendering begins and does not follow a later change.
        /// </summary>
        public QualityStoppingCondition StoppingCondition {
            get {
                return mStoppingCondition;
            }

            set {
                if (value != mStoppingCondition) {
                    mStoppingCondition = value;

                    float variance;
                    switch (value) {
                        case QualityStoppingCondition.Preview:
                            variance = 1.5f;
                            break;
                        case QualityStoppingCondition.Medium:
                            variance = 0.4f;
                            break;
                        case QualityStoppingCondition.High:
                            variance = 0.2f;
                            break;
                        default:
                            variance = 0.0f;
                            break;
                    }

                    RenderSettings settings = mRenderSettings;
                    settings.VarianceThreshold = variance;

                    Exporter expo = mExporter;
                    IOSPRay ospray = (expo == null) ? null : expo.GetOSPRay();
                    if (ospray != null) {
                        ospray.SetRenderSettings(settings);
                    }
                }
            }
        }

        /// <summary>
        /// Background compositing happens in UpdateImage, so the background setters make no process
        /// call; dropping mBackgroundImage makes the next refresh rebuild the panorama.
        /// </summary>
        public BackgroundType BGType {
            get {
                return mBGType;
            }

            set {
                if (value != mBGType) {
                    mBGType = value;
                    mBackgroundImage = null;
                }
            }
        }

        public System.Drawing.Color BGColor {
            get {
                return mBGColor;
            }

            set {
                if (value != mBGColor) {
                    mBGColor = value;
                    mBackgroundImage = null;
                }
            }
        }

        /// <summary>
        /// Null is stored as an empty string, so the Equals check here and File.Exists in
        /// UpdateImage get a non-null path.
        /// </summary>
        public string BGPanoImgFile {
            get {
                return mBGPanoImgFile;
            }

            set {
                string file = (value != null) ? value : "";

                if (!file.Equals(mBGPanoImgFile)) {
                    mBGPanoImgFile = file;
                    mBackgroundImage = null;
                }
            }
        }

        /// <summary>
        /// Each HDRI setter sends all three HDRI values on a change, including when HDRI is
        /// disabled.
        /// </summary>
        public bool HDRIEnabled {
            get {
                return mHDRIEnabled;
            }

            set {
                if (value != mHDRIEnabled) {
                    mHDRIEnabled = value;

                    Exporter exporter = mExporter;
                    if (exporter != null) {
                        exporter.UpdateHDRILight(value, mHDRIFile, mHDRIPower);
                    }
                }
            }
        }

        public string HDRIFile {
            get {
                return mHDRIFile;
            }

            set {
                // Null is stored as an empty string, as for the panorama file.
                string file = (value != null) ? value : "";

                if (!file.Equals(mHDRIFile)) {
                    mHDRIFile = file;

                    Exporter exporter = mExporter;
                    if (exporter != null) {
                        exporter.UpdateHDRILight(mHDRIEnabled, file, mHDRIPower);
                    }
                }
            }
        }

        public double HDRIPower {
            get {
                return mHDRIPower;
            }

            set {
                if (value != mHDRIPower) {
                    mHDRIPower = value;

                    Exporter exporter = mExporter;
                    if (exporter != null) {
                        exporter.UpdateHDRILight(mHDRIEnabled, mHDRIFile, value);
                    }
                }
            }
        }

        /// <summary>
        /// Enabling adds the sun with the stored values; disabling removes it. The other sun
        /// setters send only while the sun is enabled, so values changed while it is off are stored
        /// and sent when it is enabled.
        /// </summary>
        public bool SunEnabled {
            get {
                return mSunEnabled;
            }

            set {
                if (value != mSunEnabled) {
                    mSunEnabled = value;

                    Exporter exporter = mExporter;
                    if (exporter != null) {
                        if (value) {
                            exporter.UpdateSunLight(mSunColor, mSunPower, mSunAzimuth, mSunAltitude);
                        } else {
                            exporter.RemoveSunLight();
                        }
                    }
                }
            }
        }

        public System.Drawing.Color SunColor {
            get {
                return mSunColor;
            }

            set {
                if (value != mSunColor) {
                    mSunColor = value;

                    Exporter exporter = mExporter;
                    if (exporter != null && mSunEnabled) {
                        exporter.UpdateSunLight(mSunColor, mSunPower, mSunAzimuth, mSunAltitude);
                    }
                }
            }
        }

        public double SunPower {
            get {
                return mSunPower;
            }

            set {
                if (value != mSunPower) {
                    mSunPower = value;

                    Exporter exporter = mExporter;
                    if (exporter != null && mSunEnabled) {
                        exporter.UpdateSunLight(mSunColor, value, mSunAzimuth, mSunAltitude);
                    }
                }
            }
        }

        public double SunAzimuth {
            get {
                return mSunAzimuth;
            }

            set {
                if (value != mSunAzimuth) {
                    mSunAzimuth = value;

                    Exporter exporter = mExporter;
                    if (exporter != null && mSunEnabled) {
                        exporter.UpdateSunLight(mSunColor, mSunPower, value, mSunAltitude);
                    }
                }
            }
        }

        public double SunAltitude {
            get {
                return mSunAltitude;
            }

            set {
                if (value != mSunAltitude) {
                    mSunAltitude = value;

                    Exporter exporter = mExporter;
                    if (exporter != null && mSunEnabled) {
                        exporter.UpdateSunLight(mSunColor, mSunPower, mSunAzimuth, value);
                    }
                }
            }
        }

        /// <summary>
        /// The setter does not limit the value; SetPropertyValue keeps it in 1..100.
        /// </summary>
        public int PathtracingDepth {
            get {
                return mRenderSettings.PathtracingDepth;
            }

            set {
                RenderSettings settings = mRenderSettings;
                if (value != settings.PathtracingDepth) {
                    settings.PathtracingDepth = value;

                    Exporter expo = mExporter;
                    IOSPRay ospray = (expo == null) ? null : expo.GetOSPRay();
                    if (ospray != null) {
                        ospray.SetRenderSettings(mRenderSettings);
                    }
                }
            }
        }

        /// <summary>
        /// Only stored; the exporter receives it when the next render starts.
        /// </summary>
        public bool PolylineRenderingEnabled {
            get {
                return mPolylineRenderingEnabled;
            }

            set {
                if (value != mPolylineRenderingEnabled) {
                    mPolylineRenderingEnabled = value;
                }
            }
        }

        public double PolylineWidthFactor {
            get {
                return mPolylineWidthFactor;
            }

            set {
                if (value != mPolylineWidthFactor) {
                    // The factor has a lower bound of 0.01: 0 or a negative value stores 0.01.
                    mPolylineWidthFactor = value > 0.01 ? value : 0.01;
                }
            }
        }

        /// <summary>
        /// The tone mapping properties only store values; UpdateImage reads them on its next run.
        /// </summary>
        public bool TMEnabled {
            get {
                return mTMEnabled;
            }

            set {
                mTMEnabled = value;
            }
        }
        public ToneMappingOperator TMType {
            get {
                return mTMType;
            }

            set {
                mTMType = value;
            }
        }
        public double TMDragoGamma {
            get {
                return mTMDragoGamma;
            }

            set {
                mTMDragoGamma = value;
            }
        }
        public double TMDragoExposure{
            get {
                return mTMDragoExposure;
            }

            set {
                mTMDragoExposure = value;
            }
        }
        public double TMReinhardIntensity {
            get {
                return mTMReinhardIntensity;
            }

            set {
                mTMReinhardIntensity = value;
            }
        }
        public double TMReinhardContrast {
            get {
                return mTMReinhardContrast;
            }

            set {
                mTMReinhardContrast = value;
            }
        }

        /// <summary>
        /// StartRenderingInteractive sets these to the requested size; the setters only store
        /// values and change no render.
        /// </summary>
        public int ImageWidth {
            get {
                return mImageWidth;
            }

            set {
                mImageWidth = value;
            }
        }

        public int ImageHeight {
            get {
                return mImageHeight;
            }

            set {
                mImageHeight = value;
            }
        }

        /// <summary>
        /// Returns null when no render is running.
        /// </summary>
        internal IOSPRay GetOSPRay() {
            Exporter exp = mExporter;
            return (exp == null) ? null : exp.GetOSPRay();
        }

        internal Exporter GetExporter() {
            return mExporter;
        }

        public List<IProperty> GetProperties() {
            return mProperties;
        }

        /// <summary>
        /// Idle when low priority is set, Normal otherwise; the LowPriority setter uses the same
        /// mapping for a running process.
        /// </summary>
        private ProcessPriorityClass GetProcessPriority() {
            return mLowPriority ? ProcessPriorityClass.Idle : ProcessPriorityClass.Normal;
        }

        /// <summary>
        /// The process is told to stop in the try block; cleanup runs in finally, so the exporter
        /// is dropped and the process ended even if StopRendering throws, and the exception still
        /// propagates.
        /// </summary>
        private void FinishRenderingImpl() {
            try {
                IOSPRay ospray = GetOSPRay();
                if (ospray != null) {
                    ospray.StopRendering();
                }
            }
            finally {
                CleanUpRendering();
            }
        }

        /// <summary>
        /// Used after a finished render, a failed start and a lost process. Clearing mExporter ends
        /// the StartRendering loop and turns later pause, continue and refresh calls into no-ops.
        /// </summary>
        private void CleanUpRendering() {
            // The timer is stopped first so no further callback is scheduled while it is being
            // disposed.
            Timer t = mImageUpdateTimer;
            if (t != null)
                t.Change(Timeout.Infinite, Timeout.Infinite);
            // The timer is stopped above and disposed before the reference is dropped.
            if (mImageUpdateTimer != null) {
                mImageUpdateTimer.Dispose();
                mImageUpdateTimer = null;
            }
            mExporter = null;
            mImageBuffer = null;
            mBackgroundImage = null;

            if (Callback != null) {
                // Tells the host there is no image buffer anymore, with a size of 0 by 0.
                Callback.SetFramebuffer(null, 0, 0, Pelvitor.Plugin.PixelFormat.RgbaFloat);
            }

            mMain.ExitOSPRayProcess();
        }

        /// <summary>
        /// Runs on a thread pool thread; the refresh is passed to PluginMain.Invoke with the extra
        /// arguments shown.
        /// </summary>
        private void OnImageUpdateTimer(object stateInfo) {
            SendOrPostCallback cb = new SendOrPostCallback(UpdateImageInView);

            mMain.Invoke(cb, null, true);
        }

        // Under Mono a call to a render process that is gone waits a minute for its timeout, so an
        // ended process is taken as lost at once.
        private void CheckOSPRayProcess() {
            // Reported as a CommunicationException so IsLostProcessError treats it like the other
            // process-loss errors.
            Process process = mMain.GetOSPRayProcess();
            if (process != null && process.HasExited)
                throw new CommunicationException("The render process has ended.");
        }

        // Under Mono a call to a render process that is gone throws TimeoutException or
        // IOException instead of a CommunicationException.
        private static bool IsLostProcessError(Exception pError) {
            return pError is CommunicationException || pError is TimeoutException || pError is System.IO.IOException;
        }

        // A render process lost during a render in view ends it as the StartRendering loop does.
        private void UpdateImageInView(object pState) {
            // Runs through PluginMain.Invoke from the timer; errors other than process loss
            // propagate to that call.
            try {
                CheckOSPRayProcess();
                UpdateImage(pState);
            }
            catch (Exception e) when (IsLostProcessError(e)) {
                Console.WriteLine(e.ToString());
                CleanUpRendering();
                Callback.FinishedRendering(true);
            }
        }

        private void UpdateFramebuffer(uint pWidth, uint pHeight, Pelvitor.Plugin.PixelFormat pFormat) {
            // The buffer is reused while its length matches and reallocated otherwise, e.g. when
            // the output switches between float and 8-bit pixels; the host receives the current
            // buffer on every call.
            ulong neededSize = OspRayModule.GetBufferSize((int)pWidth, (int)pHeight, pFormat);

            byte[] ibuf = mImageBuffer;
            if (ibuf == null || ibuf.Length != (int)neededSize) {
                mImageBuffer = new byte[neededSize];
            }

            if (Callback != null) {
                Callback.SetFramebuffer(mImageBuffer, (int)pWidth, (int)pHeight, pFormat);
            }
        }

        /// <summary>
        /// Same mapping as the StoppingCondition setter and ResetSettings; Unlimited and any other
        /// value give 0.
        /// </summary>
        private float StoppingConditionToVariance(QualityStoppingCondition pCondition) {
            switch (pCondition) {
                case QualityStoppingCondition.Preview:
                    return 1.5f;
                case QualityStoppingCondition.Medium:
                    return 0.4f;
                case QualityStoppingCondition.High:
                    return 0.2f;
            }

            return 0.0f;
        }

        /// <summary>
        /// Reads the image from the process, blends the background, then fills the host buffer
        /// either with raw floats, with clamped bytes or through a tone mapper. With no render or
        /// no image it returns early and the host keeps its previous frame.
        /// </summary>
        private unsafe void UpdateImage(object pState) {
            IOSPRay ospray = GetOSPRay();
            if (ospray == null)
                return;

            ImageBuffer image = ospray.GetRenderImage();
            if (image == null)
                return;

            // The file holds RGBA32F pixels, straight colour, rows top to bottom.
            uint width = image.Width;
            uint height = image.Height;
            // Four floats per pixel; for 640 by 480 this is 1,228,800 floats, so BlockCopy copies
            // 4,915,200 bytes and throws ArgumentException when the file is shorter than that.
            float[] pixels = new float[width * height * 4];
            Buffer.BlockCopy(System.IO.File.ReadAllBytes(image.Name), 0, pixels, 0, pixels.Length * 4);

            BackgroundType bgType = mBGType;
            // The panorama is scaled to the image once; the setters and cleanup drop it.
            if (bgType == BackgroundType.Panorama && mBackgroundImage == null && System.IO.File.Exists(mBGPanoImgFile)) {
                // Filled with three floats per pixel, red, green and blue, in the loop below.
                RenderBuffer pano = new RenderBuffer(width, height);
                // Constructing the second Bitmap with a width and height scales the picture to the
                // render size.
                using (Bitmap file = new Bitmap(mBGPanoImgFile))
                using (Bitmap scaled = new Bitmap(file, (int)width, (int)height)) {
                    // Format32bppArgb stores each pixel in memory as blue, green, red, alpha, so
                    // offset 2 is red and offset 0 is blue; the picture's alpha is not used. Rows
                    // are addressed via Stride, which can be wider than width times 4.
                    System.Drawing.Imaging.BitmapData bits = scaled.LockBits(new Rectangle(0, 0, (int)width, (int)height),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    float[] data = pano.Data;
                    for (int y = 0, j = 0; y < height; y++) {
                        byte* row = (byte*)bits.Scan0 + y * bits.Stride;
                        for (int x = 0; x < width; x++, j += 3) {
                            // Scales bytes to 0..1: 255 gives 1.0 and 51 gives 0.2.
                            data[j] = row[x * 4 + 2] / 255f;
                            data[j + 1] = row[x * 4 + 1] / 255f;
                            data[j + 2] = row[x * 4] / 255f;
                        }
                    }
                    scaled.UnlockBits(bits);
                }
                mBackgroundImage = pano;
            }

            // Colour and panorama backgrounds are blended in and make the image opaque; a
            // transparent background keeps the alpha. A panorama without a picture falls back to
            // the colour.
            if (bgType != BackgroundType.Transparent) {
                RenderBuffer background = (bgType == BackgroundType.Panorama) ? mBackgroundImage : null;
                float bgR = mBGColor.R / 255f;
                float bgG = mBGColor.G / 255f;
                float bgB = mBGColor.B / 255f;
                // i steps over four floats per pixel in the image and j over three in the
                // background. Each channel becomes colour times alpha plus background times (1 -
                // alpha): with alpha 0.25, colour 1 and background 0 it gives 0.25, and alpha
                // becomes 1.
                for (int i = 0, j = 0; i < pixels.Length; i += 4, j += 3) {
                    if (background != null) {
                        bgR = background.Data[j];
                        bgG = background.Data[j + 1];
                        bgB = background.Data[j + 2];
                    }
                    float a = pixels[i + 3];
                    pixels[i] = pixels[i] * a + bgR * (1 - a);
                    pixels[i + 1] = pixels[i + 1] * a + bgG * (1 - a);
                    pixels[i + 2] = pixels[i + 2] * a + bgB * (1 - a);
                    pixels[i + 3] = 1;
                }
            }

            // With tone mapping off, the buffer is sized for float pixels before the floats are
            // copied in byte for byte.
            if (!mTMEnabled) {
                // HDR output: the floats go to the host as they are.
                UpdateFramebuffer(width, height, Pelvitor.Plugin.PixelFormat.RgbaFloat);
                Buffer.BlockCopy(pixels, 0, mImageBuffer, 0, pixels.Length * 4);
                return;
            }

            ToneMappingOperator tmType = mTMType;
            // Simple tone mapping clamps every float, alpha included, to a byte, one byte per
            // float.
            if (tmType == ToneMappingOperator.Clamp) {
                UpdateFramebuffer(width, height, Pelvitor.Plugin.PixelFormat.Rgba8);
                byte[] buffer = mImageBuffer;
                for (int i = 0; i < pixels.Length; i++)
                    buffer[i] = ClampToByte(pixels[i]);
                return;
            }

            // The array is pinned so the native tone mapper can read it in place; any operator
            // other than Drago03 uses Reinhard.
            fixed (float* data = pixels) {
                // FreeImage gives 24-bit BGR rows padded to 4 bytes, in the order they were
                // copied in; the alpha comes from the composited image.
                byte* bits = (byte*)((tmType == ToneMappingOperator.Drago03)
                    ? OspRayModule.ToneMapDrago(data, width, height, mTMDragoGamma, mTMDragoExposure)
                    : OspRayModule.ToneMapReinhard(data, width, height, mTMReinhardIntensity, mTMReinhardContrast));
                // If the tone mapper returns nothing, the host buffer is left unchanged.
                if (bits == null)
                    return;

                UpdateFramebuffer(width, height, Pelvitor.Plugin.PixelFormat.Rgba8);
                byte[] buffer = mImageBuffer;
                // Rounds a row of three bytes per pixel up to a multiple of 4: width 5 gives 15,
                // rounded to 16; width 4 gives 12, which stays 12.
                uint pitch = (width * 3 + 3) & ~3u;
                for (int y = 0, i = 0; y < height; y++) {
                    byte* row = bits + y * pitch;
                    for (int x = 0; x < width; x++, i += 4) {
                        // Swaps blue and red while widening each pixel from three bytes to four.
                        buffer[i] = row[x * 3 + 2];
                        buffer[i + 1] = row[x * 3 + 1];
                        buffer[i + 2] = row[x * 3];
                        // The alpha is 1 unless the background is transparent, in which case the
                        // rendered alpha is kept.
                        buffer[i + 3] = ClampToByte(pixels[i + 3]);
                    }
                }
            }
        }

        internal static byte ClampToByte(float pValue) {
            // Limits the value to 0..1 and rounds to the nearest byte: 0.5 gives 127.5 + 0.5, i.e.
            // 128; 1.7 gives 255 and -0.2 gives 0.
            return (byte)(Math.Min(Math.Max(pValue, 0f), 1f) * 255f + 0.5f);
        }

        // The keys are the names SetPropertyValue reads back: Preview, Medium, High, Unlimited.
        private ChoicePropertyValue GetChoicePropValue(QualityStoppingCondition pValue) {
            return new ChoicePropertyValue(pValue.ToString());
        }

        // Color, Transparent, Panorama.
        private ChoicePropertyValue GetChoicePropValue(BackgroundType pValue) {
            return new ChoicePropertyValue(pValue.ToString());
        }

        /// <summary>
        /// Returns the keys SetPropertyValue reads back: Clamp gives Simple, Drago03 gives Drago
        /// and any other operator gives Reinhard.
        /// </summary>
        private ChoicePropertyValue GetChoicePropValue(ToneMappingOperator pValue) {
            switch (pValue) {
                case ToneMappingOperator.Clamp:
                    return new ChoicePropertyValue("Simple");
                case ToneMappingOperator.Drago03:
                    return new ChoicePropertyValue("Drago");
            }

            return new ChoicePropertyValue("Reinhard");
        }

        /// <summary>
        /// Milliseconds between refreshes of a render in view; also used when the timer is resumed.
        /// </summary>
        private const int UPDATE_INTERVAL = 200;

        private PluginMain mMain;
        /// <summary>
        /// Non-null while a render is active; set only in StartRenderingInteractive and cleared
        /// only in CleanUpRendering.
        /// </summary>
        private Exporter mExporter;
        /// <summary>
        /// Set by FinishRendering and read by the StartRendering loop, which runs on another
        /// thread; volatile makes the loop see the new value.
        /// </summary>
        private volatile bool mFinishRendering;
        /// <summary>
        /// Exists only for a render in view; the blocking StartRendering path polls instead.
        /// </summary>
        private Timer mImageUpdateTimer;
        private IRenderCallback mCallback;
        private Camera mCamera;
        private List<IProperty> mProperties;
        private byte[] mImageBuffer;
        /// <summary>
        /// The panorama scaled to the image size, three floats per pixel; null until built and
        /// after any background change or cleanup.
        /// </summary>
        private RenderBuffer mBackgroundImage;
        private bool mLowPriority;
        private QualityStoppingCondition mStoppingCondition;
        /// <summary>
        /// True gives 8-bit output through the chosen operator; false gives HDR float output.
        /// </summary>
        private bool mTMEnabled;
        private ToneMappingOperator mTMType;
        private double mTMDragoGamma;
        private double mTMDragoExposure;
        private double mTMReinhardIntensity;
        private double mTMReinhardContrast;
        private BackgroundType mBGType;
        private System.Drawing.Color mBGColor;
        private string mBGPanoImgFile;
        private bool mHDRIEnabled;
        private string mHDRIFile;
        private double mHDRIPower;
        private bool mPolylineRenderingEnabled;
        private double mPolylineWidthFactor;
        private bool mSunEnabled;
        private System.Drawing.Color mSunColor;
        private double mSunPower;
        private double mSunAzimuth;
        private double mSunAltitude;
        /// <summary>
        /// One object shared by the setters and the running process; changes are sent again with
        /// SetRenderSettings.
        /// </summary>
        private RenderSettings mRenderSettings;
        private int mImageWidth;
        private int mImageHeight;
    }
}
