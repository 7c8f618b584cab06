using BranoTro.Common;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    /// <summary>
    /// Module
    /// </summary>
    public class CalibrationReticleUniformityModuleData : ModuleData
    {
        #region Public Properties
        /// <summary>
        /// Gets the fluorescence uniformity target
        /// </summary>
        [JsonProperty]
        public Box3D FluorescenceUniformityTarget { get; private set; }

        /// <summary>
        /// Gets the imaging z focus position
        /// </summary>
        [JsonProperty]
        public double ImagingZFocusPos { get; private set; }

        /// <summary>
        /// Gets the imaging z stage position
        /// </summary>
        [JsonProperty]
        public double ImagingZStagePos { get; private set; }

        /// <summary>
        /// Unlike the properties above, this one has a public setter, so Json.NET can assign it
        /// without the JsonProperty attribute that the private setters need.
        /// </summary>
        public List<OpticalUniformityData> UniformityResults { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="CalibrationReticleUniformityModuleData"/> class.
        /// </summary>
        public CalibrationReticleUniformityModuleData()
            : base()
        {
            // Every new instance carries this name, including instances that are later filled in
            // from serialized data.
            ModuleName = "UniformityModule";
        }

        /// <summary>
        /// Initializes with default
        /// </summary>
        public override void InitWithDefault()
        {
            // Define the area to be scanned
            FluorescenceUniformityTarget = new Box3D(new Point3D(-20.9, -20.8, -34.5), 74.7, 19.9, 1.7);

            // Define the focus and stage z position values required to image the area define above.
            ImagingZFocusPos = (FluorescenceUniformityTarget.Origin.Z - (FluorescenceUniformityTarget.ZSize / 2));
            // The focus lies half the target depth below the origin Z: -34.5 - 1.7 / 2 = -35.35.
            // The stage sits 12 above that, at -23.35.
            ImagingZStagePos = ImagingZFocusPos + 12;

            // Results are cleared so that a reset never keeps results measured against an earlier
            // target.
            UniformityResults = null;
        }

        /// <summary>
        /// Updates with default.
        /// </summary>
        public override void UpdateWithDefault()
        {
            // Only a missing target triggers the defaults. Loaded focus, stage and results stay as
            // they are whenever a target exists.
            if (FluorescenceUniformityTarget == null)        
                InitWithDefault();          
        }
        #endregion
    }
}
