/*
 * Runs a preview scan and turns it into a preview model used for region-of-interest selection.
 * Launch shows a guiding image, disables navigation, attaches the embedded scanActControl to the
 * scanner, subscribes once to its ScanFinished and starts the scan through
 * ExecuteRegionOfInterestScan. The handler unsubscribes and detaches, then fails the step on error
 * or cancel, or calls GrabData on success, which builds the model, adds it as a Preview part and
 * finishes the step. Clean and Dispose drop the preview model and restore the wizard view.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DentalBaseDotNet;
using DentalCADScannerControls.Model;
using DentalCADScannerControls.Utils;
using DentalConfig;
using DentalScanner;
using solverenScanManager.Model;

namespace DentalCADScannerControls
{
	/// <summary>
	/// Interaction logic for RegionOfInterestSelectionControl.xaml
	/// </summary>
	public partial class RegionOfInterestSelectionControl : IScanStepControl
	{
		private ViewerObject _previewScanData;
		private bool isDisposed;

		public RegionOfInterestSelectionControl()
			: base()
		{
			InitializeComponent();
			VisualTreeConfigurator.Walk(this);
		}

		/// <summary>
		/// Called with null arguments from Launch; any earlier scan data and region of interest are
		/// cleared before the preview scan starts.
		/// </summary>
		private void ExecuteRegionOfInterestScan(object sender, ExecutedRoutedEventArgs e)
		{
			if (Scanner == null)
				throw new InvalidOperationException("Scanner not set in RegionOfInterestSelectionContorl");
			Scanner.DiscardScan();
			Scanner.ClearRegionOfInterest();

			scanActControl.Scene = Scene;
			scanActControl.ScanDefinition2Scan = ScanDefinition2Scan;
			scanActControl.Scanner = Scanner;
			scanActControl.AttachToScanner();


			Scanner.SetViewFromTop(true);
			Scanner.ResetAxisPositions(false);
			// The scan description is derived from the current definition by ScanManagerHelper.
			Scanner.StartScan(ScanManagerHelper.CreatePreviewScanDescription(ScanDefinition2Scan));
		}

		/// <summary>
		/// Take over the Data...
		/// </summary>
		private void GrabData()
		{
			// Navigation is re-enabled before the model is built, so it stays enabled even when
			// this fails.
			WizardControlsHost.RestoreViewAfterEnforceImageInDefPresenter();
			WizardControlsHost.IsBackButtonEnabled = true;
			WizardControlsHost.IsNextButtonEnabled = true;
			// The previous preview model is disposed before a new one is created. On failure the
			// new one is disposed and the field is left null.
			if (_previewScanData != null)
			{
				_previewScanData.Dispose();
			}
			_previewScanData = new ViewerObject(Scene);
			try
			{
				// False is the value the meshing step passes when storing a point cloud; with no
				// watchdog this call reports no progress and cannot be cancelled. The scan is
				// discarded only after the model is built.
				Scanner.CreateModel(_previewScanData, false, null);
				Scanner.DiscardScan();
			}
			catch (Exception ex)
			{
				_previewScanData.Dispose();
				_previewScanData = null;
				this.OnScanStepFailed(ex);
				return;
			}

			DentalScannerBase.SetRenderMaterial(_previewScanData);
			CapturedScanParts.Add(new ScanPart(_previewScanData, ScanPartType.Preview));
			this.OnScanStepFinished();
		}

		protected virtual void OnRegionOfInterestSelectionFinished()
		{
			this.OnScanStepFinished();
		}

		protected virtual void OnRegionOfInterestSelectionFailed(Exception ex, object possibleAdditionalInformation)
		{
			this.OnScanStepFailed(ex);
		}

		public void Clean()
		{
			if (_previewScanData != null)
			{
				_previewScanData.Dispose();
				Scene.EnforceDrawNow();
				WizardControlsHost.RestoreViewAfterEnforceImageInDefPresenter();
				_previewScanData = null;
			}
		}
		
		/// <summary>
		/// base class mandantory abstract Launch.
		/// </summary>
		public override void Launch()
		{
			Treatment wzTreatment = WizardControlsHost.Treatment;
			// The jaw image is shown only for a present, single-die treatment whose strategy is
			// not ImplantPositionByModel; every other case gets the plain icon.
			if (wzTreatment != null && !wzTreatment.IsMultiDieTreatment &&
				this.ScanDefinition2Scan.Strategy != ScanType.ImplantPositionByModel)
			{
				bool isUpperTeethStrategy = ScanDefinition2Scan.OnlyUpperTeeth;
				// OnlyUpperTeeth selects which jaw's teeth are drawn.
				var teethInJaw = isUpperTeethStrategy ? wzTreatment.TeethInUpperJaw : wzTreatment.TeethInLowerJaw;
				WizardControlsHost.EnforceShowImageWithJawsInDefPresenter(isUpperTeethStrategy, teethInJaw,
					"RegionOfInterestIcon");
			}
			else
			{
				WizardControlsHost.EnforceShowImageInDefPresenter("RegionOfInterestIcon");
			}

			WizardControlsHost.IsBackButtonEnabled = false;
			WizardControlsHost.IsNextButtonEnabled = false;

			scanActControl.Scene = Scene;
			scanActControl.ScanDefinition2Scan = ScanDefinition2Scan;
			scanActControl.Scanner = Scanner;
			scanActControl.AttachToScanner();
			scanActControl.ScanFinished += scanActControl_ScanFinished;
			ExecuteRegionOfInterestScan(null, null);
		}

		private void scanActControl_ScanFinished(ScanState scanState, object addInfoOrNull)
		{
			// Unsubscribed first, so each Launch receives exactly one result.
			scanActControl.ScanFinished -= scanActControl_ScanFinished;
			scanActControl.DetachFromScanner();
			// Any other state does nothing, leaving navigation disabled.
			switch (scanState)
			{
				case ScanState.Fail:
					WizardControlsHost.RestoreViewAfterEnforceImageInDefPresenter();
					// Additional information that is not an Exception becomes null here.
					Exception ex = addInfoOrNull as Exception;
					this.OnScanStepFailed(ex);
					break;
				case ScanState.Cancel:
					WizardControlsHost.RestoreViewAfterEnforceImageInDefPresenter();
					this.OnScanStepFailed(new ScannerUserCancelException());
					break;
				case ScanState.Success:
					GrabData();
					break;
			}
		}

		#region IDisposable Pattern
		public override void Dispose()
		{
			// Guarded so a repeated call neither disposes nor restores the view twice; unlike
			// Clean, it forces no redraw.
			if (!isDisposed)
			{

				if (_previewScanData != null)
				{
					_previewScanData.Dispose();
					_previewScanData = null;
				}

				isDisposed = true;
				
				WizardControlsHost.RestoreViewAfterEnforceImageInDefPresenter();

				GC.SuppressFinalize(this);
			}
		}
		#endregion IDisposable Pattern
	}
}
