/*
 * Data holder with no logic that bundles a default flag, an integer split line value and a list of
 * string pairs.
 */
using BranoTro.Common;
using BranoTro.Experiment.Hardware;
using BranoTro.Experiment.UI.Common;
using BranoTro.Experiment.UI.Controls;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace BranoTro.Experiment.UI.ViewModels
{
    public class ExperimentRunSampleFractionationEstimate
    {
		public bool IsDefault { get; set; }

		public int SplitLineValue { get; set; }

		/// <summary>
		/// Nothing here initializes this list, so it stays null until assigned; each entry pairs
		/// two strings.
		/// </summary>
		public List<Tuple<string, string>> FractionationValues { get; set; }
	}
}
