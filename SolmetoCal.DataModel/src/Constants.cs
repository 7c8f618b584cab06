/*
 * Collects fixed shared settings used across the data model: region name keys, the refresh
 * interval for machine parameter and pressure readings, the default chart image size, date and
 * time format strings, a default notes text, and chart colors, marker shapes and marker sizes.
 * Every member is static readonly, so each value is set once when the type loads and is then read
 * by name wherever it is needed.
 */
using BranoTro.Common.DataModel;
using System;
using System.Drawing;

namespace SolmetoCal.DataModel
{
    public static class Constants
    {
        public static class Regions
        {
            #region Regions
            public static readonly string TabRegion = "TabRegion";
            public static readonly string BottomRegion = "BottomRegion";
            public static readonly string ToastRegion = "ToastRegion";
            #endregion
        }

        #region Timeouts

        // this defines the update time of machine parameters readings and instrument pressure via service calls
        public static readonly int PressureSensorRefreshInMs = 500;
        /// <summary>
        /// Named tuple of chart image width then height, as the field names show: 1350 wide by 1080
        /// high.
        /// </summary>
        public static readonly (int w, int h) DefaultChartImageSizeWh = new(1350, 1080);

        #endregion

        #region DateTime Format

        /// <summary>
        /// Uses only digits and one hyphen, with the year first and a 24-hour clock, so folder
        /// names built from it sort in time order as plain text.
        /// </summary>
        public static readonly string ImageFolderDateTimeFormat = "yyyyMMdd-HHmmss";
        public static readonly string InstrumentFolderPrefix = "SN_";
        /// <summary>
        /// MMM yields an abbreviated month name, which follows the culture used when formatting
        /// rather than a fixed language.
        /// </summary>
        public static readonly string SolmetoCalDateTimeFormat = "dd-MMM-yyyy HH:mm:ss";
        public static readonly string SolmetoCalDateFormat = "dd-MMM-yyyy";

        #endregion
        public static readonly string DefaultNotes = "N/A";

        #region Color
        public static readonly Color TSCLane1Color = Color.DarkBlue;
        public static readonly Color TSCLane2Color = Color.Cyan;
        public static readonly Color TSCLane3Color = Color.MediumVioletRed;
        public static readonly Color TSCLane4Color = Color.Tomato;
        /// <summary>
        /// Each lane shape pairs with the size constant in the same position below: the two arrows
        /// use size 8 and the cross uses size 5.
        /// </summary>
        public static readonly LineChartMarkerShape TSCLaneInputMarkerShape = LineChartMarkerShape.UpArrow;
        public static readonly LineChartMarkerShape TSCLaneMiddleMarkerShape = LineChartMarkerShape.Cross;
        public static readonly LineChartMarkerShape TSCLaneOutputMarkerShape = LineChartMarkerShape.DownArrow;
        public static readonly int TSCLaneInputMarkerSize = 8;
        public static readonly int TSCLaneMiddleMarkerSize = 5;
        public static readonly int TSCLaneOutputMarkerSize = 8;


        public static readonly LineChartMarkerShape MainCH1MarkerShape = LineChartMarkerShape.UpArrow;
        public static readonly LineChartMarkerShape MainCH2MarkerShape = LineChartMarkerShape.Cross;
        public static readonly LineChartMarkerShape ACMarkerShape = LineChartMarkerShape.DownArrow;
        public static readonly int MainCH1MarkerSize = 8;
        public static readonly int MainCH2MarkerSize = 5;
        public static readonly int ACMarkerSize = 8;


        public static readonly Color SetPointColor = Color.DarkGreen;
        public static readonly Color ObjectColor = Color.Black;
        public static readonly Color SinkColor = Color.DarkGray;
        #endregion
    }
}
