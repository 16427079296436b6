/*
 * Runs the scanner's mesh creation for the last captured part on a BackgroundWorker and then
 * reports this wizard step as finished or failed. Launch disables wizard navigation, sets up the
 * progress bar and calls GenerateMesh, which creates the worker and a fresh AsyncOperationWatchDog
 * and, if the scanner reports meshing progress, starts a 250 ms timer that maps the watchdog's
 * counters onto the bar. CreateMesh runs on the worker thread and leaves its result in meshedData
 * and any message in _lastError; worker_RunWorkerCompleted reads both on the UI thread. The cancel
 * command and Dispose both signal the watchdog and the worker, and ReleaseResource stops the timer
 * and disposes both.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalCADScannerControls.Model;
using DentalConfig;
using DentalConfig.Utils;
using DentalScanner;
using solverenScanManager.Model;

namespace DentalCADScannerControls
{
	public partial class MeshTriangulationControl : IScanStepControl
	{
		/// <summary>
		/// Runs only during a meshing run with progress support; completion, ReleaseResource and
		/// Dispose all stop it.
		/// </summary>
		private readonly DispatcherTimer _progressTimer = new DispatcherTimer();

		/// <summary>
		/// Recreated by each GenerateMesh and set to null by ReleaseResource, so null means no run
		/// is in flight.
		/// </summary>
		private BackgroundWorker worker;
		private AsyncOperationWatchDog wd;
		/// <summary>
		/// Assigned on the worker thread only when a usable model was built, so a non-null value is
		/// what marks success.
		/// </summary>
		private ViewerObject meshedData;
		private string _lastError;

		private bool isDisposing;
		private bool disposed;

		public MeshTriangulationControl()
			: base()
		{
			InitializeComponent();
			VisualTreeConfigurator.Walk(this);
			CommandBindings.Clear();
			CommandBindings.Add(new CommandBinding(SingleScanCommands.CancelTriangulation,
				ExecuteCancelTriangulation, CanExecuteCancelTriangulation));
			_progressTimer.Tick += _progressTimer_Tick;
			_progressTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);
		}

		/// <summary>
		/// Maps watchdog progress onto 0.1 to 1: 0.1 is a fixed offset, 0.9 is split evenly over
		/// the main steps and each main step over its sub steps. Example: 3 main steps at step 1, 4
		/// sub steps with ProgressSubStep 1 (counted as 2) gives 0.1 + 0.3 + 2 * 0.075 = 0.55.
		/// </summary>
		private void _progressTimer_Tick(object sender, EventArgs e)
		{
			double valueBeforeSubMerging = 0.1;
			if (wd != null)
			{
				int mainSteps = wd.MainStepCount;
				int currentMainStepNr = wd.ProgressMainStep;
				// Counts below 1 become 0 and step numbers are clamped to 0..count, so a watchdog
				// that has reported nothing adds nothing.
				if (mainSteps < 1)
				{
					mainSteps = 0;
				}
				if (currentMainStepNr > mainSteps)
				{
					currentMainStepNr = mainSteps;
				}
				else
				{
					if (currentMainStepNr < 1)
					{
						currentMainStepNr = 0;
					}
				}
				int subSteps = wd.SubStepCount;
				// Shifted by one so the sub step in progress already counts as done.
				int currentSubStepNr = wd.ProgressSubStep + 1;
				if (subSteps < 1)
				{
					subSteps = 0;
				}
				if (currentSubStepNr > subSteps)
				{
					currentSubStepNr = subSteps;
				}
				else
				{
					if (currentSubStepNr < 1)
					{
						currentSubStepNr = 0;
					}
				}
				// With a zero count the length stays 1, but the clamped step number is then 0, so
				// the product adds nothing.
				double mainStepLenght = 1;
				if (mainSteps != 0)
				{
					mainStepLenght = 0.9 / mainSteps;
				}
				double subStepLength = 1;
				if (subSteps != 0)
				{
					subStepLength = mainStepLenght / subSteps;
				}
				double valueFromProgress = valueBeforeSubMerging + (mainStepLenght * currentMainStepNr) + (subStepLength * currentSubStepNr);
				pbMeshProgress.Value = valueFromProgress;
			}
		}

		private void ExecuteCancelTriangulation(object sender, ExecutedRoutedEventArgs e)
		{
			// Only the first request acts; a second press while a cancel is pending does nothing.
			if (this.worker != null && this.worker.IsBusy && !this.worker.CancellationPending)
			{
				if (wd != null)
				{
					// The watchdog is handed to Scanner.CreateModel, so this is the signal that
					// reaches the scanner; the worker cancel only sets its pending flag.
					wd.CancelAsync();
				}
				this.worker.CancelAsync();
			}
		}

		private void CanExecuteCancelTriangulation(object sender, CanExecuteRoutedEventArgs e)
		{
			// Stays enabled after the run ends until ReleaseResource clears the worker.
			e.CanExecute = worker != null && !worker.CancellationPending;
		}

		/// <summary>
		/// base class mandantory abstract Launch.
		/// </summary>
		public override void Launch()
		{
			WizardControlsHost.IsBackButtonEnabled = false;
			WizardControlsHost.IsNextButtonEnabled = false;

			CapturedScanParts.HideExcept(ScanPartType.ForMesing);

			// Without progress support the bar runs indeterminate and the separate indeterminate
			// indicator is collapsed.
			if (Scanner.IsMeshingProgressSupported)
			{
				pbMeshProgress.IsIndeterminate = false;
				pbMeshProgress.Minimum = 0;
				pbMeshProgress.Maximum = 1;
				pbMeshProgress.Value = 0;
			}
			else
			{
				pbMeshProgress.IsIndeterminate = true;
				pbIndeterminant.Visibility = Visibility.Collapsed;
			}

			GenerateMesh();
		}

		private void GenerateMesh()
		{
			var dispatcher = meshingIndicator.Dispatcher;

			// Initialize the background worker.
			worker = new BackgroundWorker();
			worker.WorkerSupportsCancellation = true;
			// Meshing needs a ForMesing part at the end of the captured parts; otherwise a message
			// is shown and nothing starts.
			if (!CapturedScanParts.IsTailOfType(ScanPartType.ForMesing))
			{
				SolverenMessageBox.Show("no part for meshing");
				return;
			}

			// Only in a 32-bit process are the mesh accelerators of every captured part destroyed
			// before meshing.
			if (!ConfigBase.Is64Bit)
			{
				foreach (ScanPart part in this.CapturedScanParts)
				{
					if (part.MeshData != null)
					{
						foreach (ViewerObject viewerObject in part.MeshData)
						{
							viewerObject.DestroyMeshAccelerators();
						}
					}
				}
			}

			// Register the event handlers of the background worker.
			worker.DoWork += worker_DoWork;
			worker.RunWorkerCompleted += worker_RunWorkerCompleted;
			// A fresh, reset watchdog per run so the timer never reads the previous run's
			// progress.
			wd = new AsyncOperationWatchDog();
			wd.ResetProgress();
			
			if (Scanner.IsMeshingProgressSupported)
				_progressTimer.Start();

			worker.RunWorkerAsync();
			VisualTreeConfigurator.DoWPFRedrawEvents(DispatcherPriority.Render, true);
		}

		/// <summary>
		/// this post operation meshing method is triggered by the meshing operation
		/// </summary>
		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Dispose pumps UI events while waiting, so this handler can run inside it; it returns
			// and leaves cleanup to Dispose.
			if(isDisposing)
				return;

			// Must be read before ReleaseResource clears wd. CreateMesh swallows the scanner's
			// exceptions and never sets e.Cancel, so the watchdog flag is what carries a user cancel.
			bool verify = (e.Cancelled || (wd != null && wd.CancellationPending));
			_progressTimer.Stop();

			if (verify)
			{
				pbMeshProgress.Value = 0;
				ReleaseResource();
				this.OnScanStepFailed(new ScannerUserCancelException());
				return;
			}

			// meshedData stays null when meshing threw or produced an empty model. _lastError is
			// null in the empty case and for user cancels. An exception outside CreateModel's try
			// arrives in e.Error and fails the step too.
			if (e.Error != null)
				_lastError = e.Error.GetExceptionMessageIncludingInnerExceptions();
			if (meshedData == null || e.Error != null)
			{
				pbMeshProgress.Value = 0;
				ReleaseResource();
				this.OnScanStepFailed(new DentalScannerException(
					ConfigBase.Translation.StringFormat("MeshTriangulationFailed",
						_lastError ?? ConfigBase.Translation["UnknownError"])));
				return;
			}

			// Resources are released before the step is reported finished.
			ReleaseResource();
			pbMeshProgress.Value = 1;
			this.OnScanStepFinished();
		}

		private void ReleaseResource()
		{
			_progressTimer.Stop();
			if (wd != null)
			{
				wd.Dispose();
			}
			wd = null;

			if (worker !=null)
				worker.Dispose();
			worker = null;
		}

		private void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			VisualTreeConfigurator.DoWPFRedrawEvents(DispatcherPriority.Render, true);
			CreateMesh();
		}

		/// <summary>
		/// called via BackgroundWorker, not dispatcher thread affine
		/// </summary>
		private void CreateMesh()
		{
			// Cleared per run so a message from an earlier run is never reported.
			_lastError = null;
			ViewerObject preResult = new ViewerObject(Scene);
			try
			{
				// The second argument is true unless the definition stores a point cloud.
				Scanner.CreateModel(preResult, !ScanDefinition2Scan.StoreAsPointCloud, this.wd);
			}
			catch (Exception ex)
			{
				if (preResult != null)
				{
					preResult.Dispose();
				}
				preResult = null;
				// A cancel, direct or as inner exception, leaves _lastError null; other errors
				// record the message, and only those that are not DentalScannerException go to
				// ErrorReporting.
				if (!(ex is ScannerUserCancelException) &&
					!(ex.InnerException is ScannerUserCancelException))
				{
					_lastError = ex.GetExceptionMessageIncludingInnerExceptions();
					if (!(ex is DentalScannerException))
					{
						ErrorReporting.HandleException(ex);
					}
				}
			}
			if (preResult != null)
			{
				// A model with no vertices is empty; without point-cloud storage it also needs
				// triangles.
				if (preResult.VertexCount == 0 || 
					(!ScanDefinition2Scan.StoreAsPointCloud && (preResult.TriangleCount == 0)))
				{
					// An implant position scanner running the ImplantPosition strategy keeps even
					// an empty result.
					if (!(Scanner.IsImplantPositionScanner && (ScanDefinition2Scan.Strategy == ScanType.ImplantPosition)))
					{
						if (preResult != null)
						{
							preResult.Dispose();
						}
						preResult = null;
						return;
					}
				}

				//shows that the scan took place
				meshedData = preResult;
				preResult = null;
				DentalScannerBase.SetRenderMaterial(meshedData);
				// Accelerators are built only for triangle meshes, not pure point clouds.
				if (meshedData.TriangleCount > 0)
				{
					meshedData.InitMeshAccelerators();
				}
				// Stored as MeshedPoints for point-cloud storage, otherwise as RawDataPart.
				CapturedScanParts.Add(new ScanPart(meshedData, ScanDefinition2Scan.StoreAsPointCloud ? ScanPartType.MeshedPoints : ScanPartType.RawDataPart));
				meshedData.IsAddedToViewer = true;
				meshedData.ZoomToObject();
				Scene.EnforceDrawNow();
			}
		}

		#region IDisposable Pattern
		public override void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// the dispose triggers the mesh worker termination
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					_progressTimer.Stop();
					// Set before the wait loop so worker_RunWorkerCompleted, if pumped during it,
					// returns at once.
					isDisposing = true;
					using (new HourGlassHolder())
					{
						if (this.worker != null && this.worker.IsBusy)
						{
							// A cancel already pending is waited for as well.
							if (!this.worker.CancellationPending)
							{
								if (wd != null)
								{
									wd.CancelAsync();
								}
								this.worker.CancelAsync();
							}
							// Blocks the UI thread, redrawing every 100 ms, until DoWork has
							// returned.
							while (this.worker.IsBusy)
							{
								Thread.Sleep(100);
								VisualTreeConfigurator.DoWPFRedrawEvents(DispatcherPriority.Render, true);
							}
						}
						ReleaseResource();
						// The meshed model is disposed here even though it was also added to
						// CapturedScanParts.
						if (meshedData != null)
							meshedData.Dispose();
					}
				}
				disposed = true;
			}
		}
		#endregion IDisposable Pattern
	}
}
