/*
 * A scan-wizard step lets the user mark mesh regions of the last captured scan part with two-click
 * polygon strokes, then delete, crop, divide or close holes in them. Launch sets the hole-closing
 * controls and calls Init, which rebuilds undo/redo, backs up the parts, subscribes to selection
 * and scanner-button events and clears the vertex selection. Each stroke changes the vertex
 * selection in the Scene and is kept in _currSelection until a delete or crop moves it into
 * _polygonSelectionInfo with Include flags. Apply stores those groups (as XML on a preview mesh,
 * or passed to the scanner) and appends a new ScanPart. Reset unsubscribes the handlers and
 * removes the selection textures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalConfig;
using DentalCADScannerControls.Model;
using DentalData;
using DentalGUIHelper;
using DentalHelperLib;
using DentalScanner;
using System.Drawing;
using System.Windows.Controls.Primitives;
using TextureMaterialMode = DentalBaseDotNet.TextureMaterialMode;

namespace DentalCADScannerControls
{
	public partial class ScanDataEditProcessorControl : IScanStepControl
	{
		/// <summary>
		/// Guards Dispose so that Reset(true) and GC.SuppressFinalize run only on the first call.
		/// </summary>
		private bool isDisposed = false;



		public string Title
		{
			get
			{
				return ConfigBase.Translation["MeshEditor"];
			}
		}

		public bool SelectionRequired
		{
			get;
			set;
		}

		/// <summary>
		/// Unlike Apply and Reject, which call Reset(false), this passes true, so the undo history
		/// and all recorded selections are dropped.
		/// </summary>
		public override void Dispose()
		{
			if (!isDisposed)
			{
				Reset(true);
				isDisposed = true;
				GC.SuppressFinalize(this);
			}
		}

		#region Selection Logic
		/// <summary>
		/// Colour given to selected vertices by the two-colour texture built in
		/// EnableSelectionVisualizationForAllParts.
		/// </summary>
		Color selectColor = Color.Orange;
		/// <summary>
		/// Strokes made since the last delete or crop; DeleteVertices flags them and hands them to
		/// _polygonSelectionInfo.
		/// </summary>
		List<PolygonSelection> _currSelection = new List<PolygonSelection>();
		/// <summary>
		/// Accumulates applied selection groups; the undo/redo handler steps it back and forth, and
		/// Apply reads all groups from it.
		/// </summary>
		PolygonSelectionInformation _polygonSelectionInfo = new PolygonSelectionInformation();
		#endregion

		bool IsForHoleClosing
		{
			get { return CapturedScanParts.IsTailOfType(ScanPartType.ForHoleClosing); }
		}


		/// <summary>
		/// Vertex count of the preview tail taken in Init; Apply compares against it to tell
		/// whether the preview was edited.
		/// </summary>
		int initialVerticeCount = 0;




		public override void Launch()
		{
			var isForHoleClosing = IsForHoleClosing;
			gridCloseAll.Visibility = isForHoleClosing ? Visibility.Visible : Visibility.Collapsed;
			buttonActionCloseSelectedHoles.Visibility = gridCloseAll.Visibility;
			// Back is disabled only when this is a hole-closing step and the scanner holds neither
			// a scan nor a backup.
			WizardControlsHost.IsBackButtonEnabled = !isForHoleClosing || (isForHoleClosing && Scanner.HasScanOrScanBackup);
			WizardControlsHost.IsNextButtonEnabled = !SelectionRequired;
			bContinueScanning.Visibility = IsContinueScanningAfterEditingPossible ? Visibility.Visible : Visibility.Collapsed;
			CapturedScanParts.HideExceptLast();

			Init();
		}

		bool IsContinueScanningAfterEditingPossible
		{
			get { return Scanner.IsScanningWithEditedDataSupported && !IsForHoleClosing; }
		}

		public override void Apply()
		{
			if (!CheckForNotAppliedSelectionAndApplyIfRequired())
			{
				return;
			}

			// For an unedited preview (e.g. 50000 vertices at Init and still 50000 now) the mesh
			// is cleared unless the scanner needs a region of interest.
			if (CapturedScanParts.IsTailOfType(ScanPartType.Preview) && initialVerticeCount == CapturedScanParts.Tail.VerticesCount && !Scanner.IsRegionOfInterestSupportedAndRequired)
			{
				CurrentlyAffectedParts[0].ClearMesh();
			}

			// Read after the prompt above, so a delete or crop chosen there is already part of the
			// groups.
			List<PolygonSelectionGroup> selectionGroups = _polygonSelectionInfo.GetPolygonSelectionGroups();
			// A preview keeps its selection as serialized XML on the mesh; other non-hole-closing
			// parts pass it to the scanner; hole-closing parts keep neither.
			if (CapturedScanParts.IsTailOfType(ScanPartType.Preview))
			{
				XmlSerializer xmlSer = new XmlSerializer(selectionGroups.GetType());
				using (StringWriter xmlWriter = new StringWriter())
				{
					xmlSer.Serialize(xmlWriter, selectionGroups);

					CurrentlyAffectedParts[0].SetMeshData_String(DentalScannerBase.PolygonSelectionMarkerOnViewerObject, xmlWriter.ToString());
				}
			}
			else if (!IsForHoleClosing)
			{
				Scanner.SetSelectionByPolygon(selectionGroups);
			}

			foreach (ViewerObject part in CurrentlyAffectedParts)
			{
				// Accelerators are built only for meshes with triangles, which skips empty meshes
				// and bare point clouds.
				if (part.TriangleCount > 0)
				{
					part.InitMeshAccelerators();
				}
			}

			// The new part reuses the same mesh list and becomes the Tail, so a following step
			// sees it through CurrentlyAffectedParts.
			CapturedScanParts.Add(new ScanPart(CurrentlyAffectedParts, IsForHoleClosing ? ScanPartType.ForHoleClosing : ScanPartType.ForCutting));
			Reset(false);

			OnScanStepFinished();
		}

		/// <summary>
		/// Returns false only for Cancel (result 3). Result 2 runs Crop and 1 runs Delete; any
		/// other result, such as Continue, leaves the selection unapplied and returns true.
		/// </summary>
		bool CheckForNotAppliedSelectionAndApplyIfRequired()
		{
			// Counts selected vertices per part; one positive count is enough to count as a
			// pending selection.
			var preSelections = Scene.PolygonSelectionCountVertexSelections(CurrentlyAffectedParts, 0);
			bool hasValidSelections = false;
			foreach (var kvp in preSelections)
			{
				hasValidSelections |= kvp.Value > 0;
			}

			if (hasValidSelections)
			{
				int r = MultiMessageBox.Show("PartsForCropOrDeleteSelected", "Continue", "Delete", "Crop", "Cancel");
				if (r == 3)
				{
					return false;
				}
				if (r == 2)
				{
					buttonActionCrop_Click(null, null);
				}
				else if (r == 1)
				{
					buttonActionDelete_Click(null, null);
				}
			}
			return true;
		}

		public override void Reject()
		{
			// A hole-closing step restores the scanner's backup so the scan returns to its state
			// before editing.
			if (IsForHoleClosing && Scanner.HasScanOrScanBackup)
			{
				Scanner.RestoreScanBackup();
			}
			Reset(false);
		}

		#region Init / Event handling

		/// <summary>
		/// Rebuilds undo/redo even when Scene is null; everything after the null check needs a
		/// scene.
		/// </summary>
		public void Init()
		{
			#region Undo / Redo
			// The old handler is detached before the control information is replaced, so a
			// repeated Init does not raise the handler on a stale object.
			if (undoRedoControl.UndoRedoControlInformation != null)
			{
				undoRedoControl.UndoRedoControlInformation.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
			}
			undoRedoControl.UndoRedoControlInformation = null;
			undoRedoControl.UndoRedoControlInformation = new UndoRedoControlInformation();
			undoRedoControl.UndoRedoControlInformation.OnUndoRedoActionSuccessEvent += UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
			#endregion

			if (Scene == null) { return; }

			#region Register to Basketball button and remember Backup state
			if (IsContinueScanningAfterEditingPossible)
			{
				Scanner.DentalScannerButtonEvent += OnDentalScannerButtonClick;
			}

			var parts = CurrentlyAffectedParts;
			if (parts != null)
			{
				// The backup is stored before the parts are registered with undo/redo, so the
				// first undo returns to this state.
				ViewerObject.Backup_StoreData_And_Synchronize(parts);
				foreach (ViewerObject part in parts)
				{
					undoRedoControl.UndoRedoControlInformation.AddPart(part, false);
				}
			}

			#endregion

			#region Register to selection events and enable selection visualization for each tool
			// Removing before adding keeps a single subscription when Init runs again.
			Scene.OnPolygonSelectionModeDone -= scene_OnPolygonSelectionModeDone;
			Scene.OnPolygonSelectionModeDone += scene_OnPolygonSelectionModeDone;

			EnableSelectionVisualizationForAllParts();
			#endregion

			// Clears the vertex selection (state 0) and the stroke list before the user starts.
			buttonSelectNone_Click(null, null);
			Scene.PolygonSelectonPrepareAcceleration();

			adviceContainer.Visibility = Visibility.Collapsed;
			// A preview tail means the user is choosing a region of interest; only then is the
			// advice shown and the vertex count recorded.
			bool isRegionOfInterest = CurrentlyAffectedParts != null && CapturedScanParts.IsTailOfType(ScanPartType.Preview);
			ScanPart lastScanPart = CurrentlyAffectedParts != null ? CapturedScanParts.Tail : null;
			if (lastScanPart != null && isRegionOfInterest)
			{
				adviceContainer.Visibility = Visibility.Visible;
				tbAdvice.Text = ConfigBase.Translation["RegionOfInterestSelectionAdvice"];

				initialVerticeCount = CapturedScanParts.Tail.VerticesCount;
			}
			selectThrough.IsChecked = true;
			selectionModeContainer.Visibility = (ForbidSurfaceRemoval ? Visibility.Collapsed : Visibility.Visible);
			EnableSelection();

			#region show hint about scanner registration
			solverenScanManager.ExtendedScanDefinition scanInformationCorsaNX = ScanDefinition2Scan;
			// Warns when the scan output is unregistered and missing scans are to be merged with
			// the next frame, so the user keeps enough data for later registration.
			if (!isRegionOfInterest && Scanner.AdditionalScansAreUnregistered == solverenScanManager.Model.AdditionalScanRegistrationType.MergeMissingScanWithNextFrameBasedOnScanRecords && scanInformationCorsaNX != null)
			{
				if (scanInformationCorsaNX.OutputFilenameIsUnregistered ?? false)
				{
					SolverenNotification.Show("ScanManager.KeepEnoughDataForLaterRegistration", "ScanManager.KeepEnoughDataForLaterRegistration.Title", MessageBoxImage.Warning, true);
				}
			}
			#endregion
		}

		/// <summary>
		/// True steps the selection groups back, false steps them forward; _currSelection is then
		/// rebuilt as a copy of the current group's strokes.
		/// </summary>
		private void UndoRedoControlInformation_OnUndoRedoActionSuccessEvent(UndoRedoControlInformation sender, bool undoFailed_otherwise_redo_failed)
		{
			if (undoFailed_otherwise_redo_failed)
			{
				_polygonSelectionInfo.Undo();
			}
			else
			{
				_polygonSelectionInfo.Redo();
			}

			_currSelection.Clear();
			var group = _polygonSelectionInfo.GetCurrent();
			if (group != null && group.Selections != null)
			{
				_currSelection = new List<PolygonSelection>(group.Selections);
			}
		}
		#endregion



		/// <summary>
		/// False only when the step is for hole closing and no affected part has vertices without
		/// triangles; when true, selection modes and the Shift/Ctrl modifiers are disabled.
		/// </summary>
		private bool ForbidSurfaceRemoval
		{
			get { return CurrentlyAffectedParts.Exists(v => (v.TriangleCount == 0 && v.VertexCount > 0)) || !IsForHoleClosing || (!IsForHoleClosing && Scanner.CurrentRawModels != null && Scanner.CurrentRawModels.Count > 1); }
		}
		#region Selection Visualization
		private void EnableSelectionVisualizationForAllParts()
		{
			foreach (ViewerObject part in CurrentlyAffectedParts)
			{
				// Alpha 0 keeps unselected vertices in the part's own diffuse colour, while
				// selected vertices take selectColor through the replace mode below.
				System.Drawing.Color non_selectColor = System.Drawing.Color.FromArgb(0, part.ColorDiffuse);

				ITexture texture = ITexture.CreateTwoColorTexture1D(Scene, non_selectColor, selectColor, true);

				part.SetTexture(0, true, texture);
				part.SetTextureMaterialMode(0, TextureMaterialMode.TMMReplace);
				part.SetMaterialOverrideForTextures(0, false);
				part.IsAddedToViewer = true;
			}
			if (Scene != null)
			{
				Scene.EnforceDrawNow();
			}
		}

		private void DisableSelectionVisualizationForAllParts()
		{
			foreach (ViewerObject part in CurrentlyAffectedParts)
			{
				part.SetTexture(0, false, null);
				// Removing the texture ends the visual selection; the backup call then writes the
				// current per-vertex data and trims the history.
				part.Backup_MeshOverwriteCurrentAdditionalVertexDataForMeshEditing_CleanupHistoryToSaveMemory();
			}
			if (Scene != null)
			{
				Scene.EnforceDrawNow();
			}
		}
		#endregion



		/// <summary>
		/// Returns the Tail's own mesh list for Preview, ForCutting and ForHoleClosing tails, so
		/// changes affect that part; in any other case a new empty list.
		/// </summary>
		List<ViewerObject> CurrentlyAffectedParts
		{
			get
			{
				if (CapturedScanParts == null)
				{
					return new List<ViewerObject>();
				}
				if (CapturedScanParts.IsTailOfType(ScanPartType.Preview, ScanPartType.ForCutting, ScanPartType.ForHoleClosing))
				{
					return CapturedScanParts.Tail.MeshData;
				}
				return new List<ViewerObject>();
			}
		}

		void scene_OnPolygonSelectionModeDone(Viewer viewer, List<PolygonSelectionClick> clicks)
		{
			if (Scene == null)
			{
				return;
			}
            // A stroke needs at least two clicks; shorter ones change neither the selection nor
            // _currSelection.
            if (clicks != null && clicks.Count >= 2 && CurrentlyAffectedParts != null && CurrentlyAffectedParts.Count > 0)
            {
				#region Selection Modes
				// Shift picks containing mode, Ctrl picks excluding mode.
				bool containingMode = !ForbidSurfaceRemoval && ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0);
				bool excludingMode = !ForbidSurfaceRemoval && ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0);

				// With select-through checked a stroke selects only when Ctrl is held; unchecked,
				// it selects unless Ctrl is held.
				bool select = false;
                if (selectThrough.IsChecked.GetValueOrDefault(false))
                {
                    select = excludingMode;
                }
                else
                {
                    select = !excludingMode;
                }
				#endregion

                using (new HourGlassHolder())
                {
                    // Containing mode passes 0, otherwise 1; the selection state passes 1 to
                    // select and 0 to deselect.
                    Scene.PolygonSelectionApplyToViewerObjectVertexSelection(clicks, CurrentlyAffectedParts, containingMode ? 0 : 1, select ? 1 : 0, 0);
                    Scene.EnforceDrawNow();
                }
                PolygonSelection selection = new PolygonSelection(clicks);
                // The stroke stores the reverse view direction as its normal, so it can be
                // replayed from the same side.
                selection.Normal = -Scene.ViewDirection;
                _currSelection.Add(selection);
            }
        }

		private void buttonSelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// State 1 selects every vertex; a single default PolygonSelection then stands for the
			// whole object.
			SelectButton(1);

			_currSelection.Clear();
			_currSelection.Add(new PolygonSelection());
		}
		private void buttonSelectNone_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			SelectButton(0);

			_currSelection.Clear();
		}

		/// <summary>
		/// With no strokes, inversion becomes an entire-object stroke; an entire-object stroke
		/// becomes nothing. Otherwise each stroke's NeedsInversion flips, but only if some vertex
		/// is still selected.
		/// </summary>
		private void buttonSelectInvert_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			SelectButton(-1);

			if (_currSelection.Count == 0)
			{
				_currSelection.Add(new PolygonSelection());
			}
			else if (_currSelection.Count == 1 && _currSelection[0].IsEntireObjectSelection)
			{
				_currSelection.Clear();
			}
			else
			{
				#region Make inversion applicable to additional points
				var preSelections = Scene.PolygonSelectionCountVertexSelections(CurrentlyAffectedParts, 0);
				bool hasValidSelections = false;
				foreach (var kvp in preSelections)
				{
					hasValidSelections |= kvp.Value > 0;
				}
				if (hasValidSelections)
				{
					foreach (PolygonSelection sel in _currSelection)
					{
						sel.NeedsInversion = !sel.NeedsInversion;
					}
				}
				else
				{
					_currSelection.Clear();
				}
				#endregion
			}
		}

		/// <summary>
		/// States used here: 1 selects all, 0 none, -1 inverts, each applied to every affected
		/// part.
		/// </summary>
		private void SelectButton(int state)
		{
			var parts = CurrentlyAffectedParts;
			if (parts != null && parts.Count > 0)
			{
				Scene.PolygonSelectionResetVertexSelection(parts, state, 0);
				Scene.EnforceDrawNow();
			}
		}

		public ScanDataEditProcessorControl()
		{
			InitializeComponent();

			// Replaces the description key set in XAML with its translated text.
			vsHoleDiameter.Description = ConfigBase.Translation[vsHoleDiameter.Description];
			VisualTreeConfigurator.Walk(this);
		}

		private void radioSelectionModePolygon_Checked(object sender, System.Windows.RoutedEventArgs e)
		{
			EnableSelection();
		}

		public void EnableSelection()
		{
			Scene.PolygonSelectionMode = PolygonSelectionMode.PSMtwoClicksCreateLinePlus2DRegionBetweenClicks;
			Scene.EnforceDrawNow();
		}

		public void DisableSelection()
		{
			Scene.PolygonSelectionMode = PolygonSelectionMode.PSMnone;
			Scene.EnforceDrawNow();
		}

		private void radioSelectionModePolygon_Unchecked(object sender, System.Windows.RoutedEventArgs e)
		{
			DisableSelection();
		}

		private void buttonActionDelete_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			DeleteVertices(false);
		}

		private void buttonActionDivideParts_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			var parts = CurrentlyAffectedParts;
			if (parts != null && parts.Count > 0)
			{
				// Splits the parts along the current clicks, ends that stroke and rebuilds
				// acceleration for the changed mesh.
				Scene.PolygonSelectionDivideParts(parts, Scene.PolygonSelectionClicks, true, 0);
				Scene.PolygonSelectionModeFinishCurrent(true);
				Scene.PolygonSelectonPrepareAcceleration();
				Scene.EnforceDrawNow();
			}
		}



		/// <summary>
		/// Shared by Apply, Reject, Detach and Dispose. Only deleteHistory drops undo/redo and the
		/// recorded selections; Init builds new ones.
		/// </summary>
		internal void Reset(bool deleteHistory)
		{
			#region Remove Basketball customization
			if (IsContinueScanningAfterEditingPossible)
			{
				Scanner.DentalScannerButtonEvent -= OnDentalScannerButtonClick;
			}
			#endregion

			gridCloseAll.Visibility = Visibility.Collapsed;
			buttonActionCloseSelectedHoles.Visibility = Visibility.Collapsed;

			var scene = Scene;
			if (scene != null)
			{
				scene.OnPolygonSelectionModeDone -= scene_OnPolygonSelectionModeDone;
				scene.PolygonSelectionMode = PolygonSelectionMode.PSMnone;
			}

			if (deleteHistory)
			{
				undoRedoControl.UndoRedoControlInformation.OnUndoRedoActionSuccessEvent -= UndoRedoControlInformation_OnUndoRedoActionSuccessEvent;
				undoRedoControl.UndoRedoControlInformation = null;
				_polygonSelectionInfo.Reset();
				_currSelection.Clear();
			}

			// Must run on every path, since it removes the selection texture from the parts.
			DisableSelectionVisualizationForAllParts();
		}

		private void Detach()
		{
			Reset(false);
		}

		/// <summary>
		/// Crop deletes the unselected vertices (DeleteVertices(true)) and then clears the
		/// selection; with nothing selected it does nothing.
		/// </summary>
		private void buttonActionCrop_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			var preSelections = Scene.PolygonSelectionCountVertexSelections(CurrentlyAffectedParts, 0);
			bool hasValidSelections = false;
			foreach (var kvp in preSelections)
			{
				hasValidSelections |= kvp.Value > 0;
			}
			if (hasValidSelections)
			{
				DeleteVertices(true);
				buttonSelectNone_Click(sender, e);
			}
		}

		private void buttonActionCloseSelectedHoles_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			using (new HourGlassHolder())
			{
				var parts = CurrentlyAffectedParts;
				if (parts != null && parts.Count > 0)
				{
					// Closes holes inside the selection; on success the selection is cleared,
					// otherwise the user is told to select a hole.
					int holesClosed = Scene.PolygonSelectionCloseHoles(parts, Config.ApplicationSettings.MeshEditPolygonSelectionCloseHolesByCurvature, true, 0, true);
					Scene.PolygonSelectonPrepareAcceleration();
					Scene.EnforceDrawNow();
					if (holesClosed <= 0)
					{
						MultiMessageBox.Show("NoHolesWereClosed.Selected.SelectHole", "Ok");
					}
					else
					{
						buttonSelectNone_Click(null, null);
					}
				}
			}
		}

		private void buttonSelectCloseHoleSize_Click(object sender, RoutedEventArgs e)
		{
			dropdownPlaneDefinition.PlacementTarget = buttonActionCloseAllHoles;
			dropdownPlaneDefinition.Placement = PlacementMode.Bottom;
			dropdownPlaneDefinition.IsOpen = true;
		}

		private void buttonActionCloseAllHoles_Click(object sender, RoutedEventArgs e)
		{
			using (new HourGlassHolder())
			{
				var parts = CurrentlyAffectedParts;
				int holesClosed = 0;
				// For diameter d the limits are πd and π(d/2)²; e.g. d = 2 gives about 6.28 and
				// 3.14. With no value set, d is 0.
				double holeCircumferenceMax = vsHoleDiameter.Value.GetValueOrDefault() * Math.PI;
				double holeAreaMax = 0.5f * 0.5f * Math.PI * vsHoleDiameter.Value.GetValueOrDefault() * vsHoleDiameter.Value.GetValueOrDefault();

				if (parts != null && parts.Count > 0)
				{
					foreach (var part in parts)
					{
						holesClosed += part.CloseHoles(FeatureLabel.FL_Unknown, FeatureLabel.FL_Unknown, CloseHoleType.CHT_AutoCloseHoles, FeatureLabel.FL_Unknown, holeCircumferenceMax, holeAreaMax);

					}

                    if (holesClosed > 0)
                    {
						#region Adjust Backup
						// Parts that have a backup are refreshed and the backup is stored again,
						// so undo starts from the closed-hole mesh.
						foreach (var part in parts)
						{
							if (part.Backup_FindBackupID() >= 0)
							{
								part.Refresh(true, false, false, false);
							}
						}
						ViewerObject.Backup_StoreData_And_Synchronize(parts);
						#endregion

						Scene.PolygonSelectonPrepareAcceleration();
					}

					Scene.EnforceDrawNow();
					if (holesClosed == 0)
					{
						DentalConfig.MultiMessageBox.Show("NoHolesWereClosed.CloseAll.SelectHole", "Ok");
					}
				}
			}
		}

		/// <summary>
		/// Delete (false): plain strokes get Include=false and inverted ones true. Crop (true)
		/// reverses this. The strokes then move into _polygonSelectionInfo.
		/// </summary>
		private void DeleteVertices(bool invertCurrentSelection)
		{
			using (new HourGlassHolder())
			{

				var scene = Scene;
				if (scene == null)
				{
					return;
				}
				var parts = CurrentlyAffectedParts;
				if (parts != null && parts.Count > 0)
				{
					scene.PolygonSelectionDeleteVertices(parts, invertCurrentSelection, true, 0);
					scene.PolygonSelectonPrepareAcceleration();

					foreach (PolygonSelection sel in _currSelection)
					{
						if (sel.NeedsInversion)
						{
							sel.Include = !invertCurrentSelection;
						}
						else
						{
							sel.Include = invertCurrentSelection;
						}
					}
					_polygonSelectionInfo.AddPolygonSelection(_currSelection);
					_currSelection.Clear();

					scene.EnforceDrawNow();
				}
			}
		}

		#region Basketball Scanner
		private void bContinueScanning_Click(object sender, RoutedEventArgs e)
		{
			if (!IsContinueScanningAfterEditingPossible)
			{
				return;
			}

			if (!CheckForNotAppliedSelectionAndApplyIfRequired())
			{
				return;
			}
			// The cut is applied from the first affected part; the preview tail is then removed
			// and disposed before the step ends.
			Scanner.ApplyCutToPointCloud(CurrentlyAffectedParts[0]);

			var preview = CapturedScanParts.Tail;
			CapturedScanParts.Remove(preview);
			preview.Dispose();

			Reset(false);

			OnScanStepFinished();
		}

		/// <summary>
		/// Time of the last scanner-button event; MinValue makes the first event always pass the
		/// interval check.
		/// </summary>
		DateTime _lastClickTime = DateTime.MinValue;
		private void OnDentalScannerButtonClick(DentalScannerBase scanner, ScannerKey key, bool? downEvent_false_upEvent_true)
		{
			var now = DateTime.Now;
			// Prevent "over clicking": ignore clicks that come directly after each other
			if (((now - _lastClickTime).Ticks / TimeSpan.TicksPerMillisecond) < Config.ApplicationSettings.IgnoreButtonClickAfterClickForMilliseconds)
			{
				// The time is updated even for ignored events, so a fast series is ignored as a
				// whole: with a 500 ms limit, events at 0, 300 and 600 ms pass only the first.
				_lastClickTime = now;
				return;
			}
			_lastClickTime = now;

			// Events from another scanner are ignored; only ButtonViewer continues scanning.
			if (scanner != Scanner)
			{
				return;
			}

			if (key == ScannerKey.ButtonViewer)
			{
				bContinueScanning_Click(null, null);
			}
		}
		#endregion
	}
}
