/*
 * Contract that LicenseController fulfils for the rest of the app: querying the current license
 * and features, and activating, deactivating or clearing it. Callers should re-read FeatureLicense
 * after any change, because LicenseController replaces that object rather than updating it.
 */
using BranoTro.Common.Licensing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;

namespace IxraNo.Interfaces
{
	public interface ILicenseController
	{
		IFeatureLicense FeatureLicense { get; }

		void Initialize();
		IEnumerable<Tuple<string, StreamGeometry>> GetLicenseLabels();

		bool IsValidLicense();
		bool IsFeaturedLicensed(LicensedFeature feature);
		bool IsAnalysisEnabled(BranoTro.Analysis.AnalysisType analysisType);
		Task SendDeactivationCode();
		void ClearLicense();
		Task SendActivationCode(string code);
		bool ProcessActivationKey(string activationKeyString, bool applyLicenseEvenIfExpired = true);
		void SaveManualActivationFile(string activationCode, string filePath);
	}
}
