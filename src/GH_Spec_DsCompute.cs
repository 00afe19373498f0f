/*
 * Grasshopper component that computes direct sunlight at sensor points inside one or more scenes
 * by calling a native compute routine. SolveInstance first requires a license session. It then
 * validates each input in registration order and stops at the first failure with a runtime
 * message. Next it pairs scene branches with sensor-position branches, converts the points to
 * single-precision sensor structs, pins the arrays and runs the native computation for each
 * pairing. It wraps every sensor with the location, date and north angle into a result object and
 * places it in an output tree whose paths follow the principal input. The context menu offers
 * license actions, and each one that changes the session expires the solution so the component
 * runs again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using RhinoLicenseLibrary;

namespace Ultralight
{
	public class GH_Spec_DsCompute : GH_Component
	{
		/// <summary>
		/// Input indices must match the order of the AddParameter calls in RegisterInputParams,
		/// because both DA.GetData and Params.Input are indexed by position.
		/// </summary>
		const int IN_PARAM_SCENES = 0;
		const int IN_PARAM_SENSOR_POSITIONS = 1;
		const int IN_PARAM_NORTH_VECTOR = 2;
		const int IN_PARAM_LATITUDE = 3;
		const int IN_PARAM_LONGITUDE = 4;
		const int IN_PARAM_TIME_ZONE = 5;
		const int IN_PARAM_DATE = 6;
		const int IN_PARAM_RAY_COUNT = 7;

		const int OUT_PARAM_SENSOR_VALUES = 0;

		public GH_Spec_DsCompute()
			: base(
				"Direct Sunlight Raw",
				"DirectSunlightRaw",
				"Compute Direct Sunlight for a Scene and a set of Sensors.",
				Config.Company + ' ' + Config.Title,
				"Direct Sunlight")
		{
			// Shows the version and specialist hints as the text under the component on the
			// canvas.
			Message = Config.VersionHint + '\n' + Config.UltralightForSpecialistsHint;
		}

		public override GH_Exposure Exposure => GH_Exposure.primary;
		protected override Bitmap Icon => Properties.Icon_GH_Spec_DsCompute;
		/// <summary>
		/// Grasshopper uses this GUID to identify the component in saved definitions, so changing
		/// it would break existing files that use it.
		/// </summary>
		public override Guid ComponentGuid => new Guid("c082ce7f-3a4a-4740-8d25-14f6faa796d7");

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			pManager.AddParameter(
				new GH_Spec_SceneParameter(),
				"Scene",
				"Scene",
				"A Scene for Direct Sunlight computation.",
				GH_ParamAccess.tree);

			pManager.AddPointParameter(
				"Sensor Positions",
				"SenPos",
				"Positions in space from which to measure Direct Sunlight.",
				GH_ParamAccess.tree);

			pManager.AddVectorParameter(
				"North Vector",
				"North",
				"Vector indicating direction of North.",
				GH_ParamAccess.item,
				new Vector3d(0, 1, 0));

			// Angle parameters are registered in radians. If the user switches one to degrees,
			// SolveInstance detects the UseDegrees flag and converts the value back.
			pManager.AddAngleParameter(
				"Latitude",
				"LAT",
				"Latitude of the simulation location [-PI/2 to PI/2].\n" +
				"Units: radians, unless set manually set to degrees.",
				GH_ParamAccess.item);
			(pManager[IN_PARAM_LATITUDE] as Param_Number).UseDegrees = false;

			pManager.AddAngleParameter(
				"Longitude",
				"LNG",
				"Longitude of the simulation location [-PI to PI].\n" +
				"Units: radians, unless set manually set to degrees.",
				GH_ParamAccess.item);
			(pManager[IN_PARAM_LONGITUDE] as Param_Number).UseDegrees = false;

			pManager.AddIntegerParameter(
				"Time Zone Override",
				"TZ",
				"Time Zone Override in the place of measurement, not counting Daylight Savings Time.\n" +
				"If not provided, Time Zone is inferred based on Longitude (Std. Meridian).\n" +
				"In range [-12 to 11]. 0 is UTC.\n" +
				"Units: Hours",
				GH_ParamAccess.item);
			(pManager[IN_PARAM_TIME_ZONE] as Param_Integer).Optional = true;

			pManager.AddTimeParameter(
				"Date",
				"Date",
				"Date for the sun path simulation in [1 Jan 1900 to 31 Dec 2100].",
				GH_ParamAccess.item,
				new DateTime(2023, 3, 21));

			pManager.AddIntegerParameter(
				"Solar Vector Count",
				"SolVec",
				$"Number of solar vectors (rays) to generate for evaluating the 24h cycle [1 to {ushort.MaxValue}].\n" +
				 "The higher the number, the more precise the results. Examples:\n" +
				 "1440 = 24 * 60 for one ray per minute\n" +
				 "7200 = 24 * 60 * 5 for five rays per minute\n" +
				 "288 = (24 * 60) / 5 for one ray per 5 minutes\n" +
				 "etc.",
				GH_ParamAccess.item,
				24 * 60);
		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
			// Output is a tree of per-sensor result objects. Its branch paths come from the
			// principal input, or from sensor positions if none is set.
			pManager.AddParameter(
				new GH_Spec_DsResultsSensorParameter(),
				"DS Sensor Results",
				"DSSenRes",
				"Direct Sunlight results for provided positions in the individual sensors.\n" +
				"Regardless of how many rays are tested, the results always span the entire 24 hours." +
				"The Solar Vector Count specifies precision of the result values.",
				GH_ParamAccess.tree);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			// Without a license session nothing else runs and no output is set. The "Enter License
			// Key" menu item retries acquiring the session.
			if (!License.AcquireSession(Config.Company, Config.Title, "ultralight", "ultralight"))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Can not use this component without license. Please enter license key by right-clicking this component.");

				return;
			}
			var doc = RhinoDoc.ActiveDoc;
			// This only warns. Coordinates are sent to the native code unscaled, whatever the
			// document units are.
			if (doc != null && doc.ModelUnitSystem != UnitSystem.Meters)
			{
				AddRuntimeMessage(
				GH_RuntimeMessageLevel.Warning, 
				"The document units are not set to meters. Ensure all dimensions are in meters.");
			}


			if (!DA.GetDataTree(IN_PARAM_SCENES, out GH_Structure<GH_Spec_Scene> scenesInput))
				return;

			// Checking for nulls first matters: the IsValid check below would throw on a null
			// item.
			if (scenesInput.Any(s => s == null))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Some Scenes are null.");
				return;
			}
			if (scenesInput.Any(s => !s.IsValid))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Some Scenes are not valid.");
				return;
			}
			// Each scene branch must hold exactly one scene, because the compute loops only read
			// scenesAtPath[0].
			if (scenesInput.Branches.Any(b => b.Count != 1))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Each branch can contain only one Scene.");
				return;
			}

			if (!DA.GetDataTree(IN_PARAM_SENSOR_POSITIONS, out GH_Structure<GH_Point> sensorPositionsInput))
				return;

			if (sensorPositionsInput.Any(sp => sp == null))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Some Sensor Positions are null.");
				return;
			}
			if (sensorPositionsInput.Any(sp => !sp.IsValid))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Some Sensor Positions are invalid.");
				return;
			}

			Vector3d northInput = default(Vector3d);
			if (!DA.GetData(IN_PARAM_NORTH_VECTOR, ref northInput))
				return;

			// North must lie in the XY plane within Config.Epsilon. Only its X and Y components
			// feed the angle computed below.
			if (Math.Abs(northInput.Z) > Config.Epsilon)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"North vector must be horizontal.");
				return;
			}

			if (!northInput.IsValid || (Math.Abs(northInput.X) < Config.Epsilon && Math.Abs(northInput.Y) < Config.Epsilon))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"North vector is zero or invalid.");
				return;
			}

			var northRef = new Vector2d(0.0, 1.0);
			var northActual = new Vector2d(northInput.X, northInput.Y);
			// The angle is measured from +Y (0,1) to the horizontal north input. The default north
			// (0,1,0) therefore gives an angle of zero.
			double northAngle = Maths.SignedVectorAngle(northRef, northActual);

			double latitude = 0.0;
			if (!DA.GetData(IN_PARAM_LATITUDE, ref latitude))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Warning,
					"Failed to collect Latitude");
				return;
			}

			// Converts a degree input to radians so that the range check below always works in
			// radians. For example, 45 becomes about 0.785.
			if ((Params.Input[IN_PARAM_LATITUDE] as Param_Number).UseDegrees)
				latitude = RhinoMath.ToRadians(latitude);
			if (latitude < -Math.PI / 2 || latitude > Math.PI / 2)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Latitude must be in range [-PI/2 to PI/2] ([-90° to 90°]).");
				return;
			}

			// Access is per item, so several latitude values would make Grasshopper run
			// SolveInstance once per value. This check rejects that case instead. It runs after
			// the range check, so an out-of-range first value is reported first.
			if (Params.Input[IN_PARAM_LATITUDE].VolatileData.DataCount > 1)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Latitude needs to receive only a single value on input.");
				return;
			}

			double longitude = 0.0;
			if (!DA.GetData(IN_PARAM_LONGITUDE, ref longitude))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Warning,
					"Failed to collect Longitude");
				return;
			}

			if ((Params.Input[IN_PARAM_LONGITUDE] as Param_Number).UseDegrees)
				longitude = RhinoMath.ToRadians(longitude);
			if (longitude < -Math.PI || longitude > Math.PI)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Longitude must be in range [-PI to PI] ([-180° to 180°]).");
				return;
			}

			if (Params.Input[IN_PARAM_LONGITUDE].VolatileData.DataCount > 1)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Longitude needs to receive only a single value on input.");
				return;
			}

			int timeZone;
			int timeZoneInput = 0;
			// An offset of -12 to 11 is used as given. A missing input selects int.MaxValue, which
			// reaches the native call unchanged.
			if (DA.GetData(IN_PARAM_TIME_ZONE, ref timeZoneInput))
			{
				if (timeZoneInput < -12 || timeZoneInput > 11)
				{
					AddRuntimeMessage(
						GH_RuntimeMessageLevel.Error,
						"Time Zone must be in range [-12 to 11], if provided.");
					return;
				}
				timeZone = timeZoneInput;
			}
			else
				timeZone = int.MaxValue;

			DateTime date = default(DateTime);
			if (!DA.GetData(IN_PARAM_DATE, ref date))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Warning,
					"Failed to collect Date.");
				return;
			}
			// The date is later split into day, month and year as ushort values. Bounding the year
			// keeps that cast lossless.
			if (date.Year < 1900 || date.Year > 2100)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Year must be in range [1900 and 2100].");
				return;
			}
			if (Params.Input[IN_PARAM_DATE].VolatileData.DataCount > 1)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Date needs to receive only a single value on input.");
				return;
			}

			int solarVectorCount = 0;
			if (!DA.GetData(IN_PARAM_RAY_COUNT, ref solarVectorCount))
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Warning,
					"Failed to collect Solar Vector Count.");
				return;
			}
			// The upper bound is ushort.MaxValue because the count is cast to ushort for the
			// native call. Values of 0 to 2 are rejected.
			if (solarVectorCount < 3 || solarVectorCount > ushort.MaxValue)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					$"Solar Vector Count must be in range [3 to {ushort.MaxValue}].");
				return;
			}
			if (Params.Input[IN_PARAM_RAY_COUNT].VolatileData.DataCount > 1)
			{
				AddRuntimeMessage(
					GH_RuntimeMessageLevel.Error,
					"Solar Vector Count needs to receive only a single value on input.");
				return;
			}

			bool didEmitWarning = false;
			// Scans every sensor point after conversion to float. The first coordinate whose
			// magnitude exceeds 2047 on any axis emits one warning. The flag then breaks both
			// loops so the message appears only once. Computation still continues.
			for (int i = 0; i < sensorPositionsInput.PathCount; ++i)
			{
				var sensorPositionsAtPath = sensorPositionsInput.get_DataList(i);
				for (int si = 0; si < sensorPositionsAtPath.Count; ++si)
				{
					var sensorPosition = sensorPositionsAtPath[si].Value;
					if (
						Math.Abs((float)sensorPosition.X) > 2047 ||
						Math.Abs((float)sensorPosition.Y) > 2047 ||
						Math.Abs((float)sensorPosition.Z) > 2047
					)
					{
						AddRuntimeMessage(
							GH_RuntimeMessageLevel.Warning,
							"Sensor is too far from origin, the results might be inaccurate.");
						didEmitWarning = true;
						break;
					}
				}

				if (didEmitWarning) break;
			}

			// Output paths are taken from the principal input. If none is valid, index 1 (sensor
			// positions) is used.
			int principalParamIndex = IsValidPrincipalParameterIndex ? PrincipalParameterIndex : 1;
			IGH_Structure principalData = Params.Input[principalParamIndex].VolatileData;
			int pathCount = principalData.PathCount;
			IList<GH_Path> paths = principalData.Paths;
			var resultTree = new DataTree<GH_Spec_DsResultsSensor>();
			// This error buffer is shared by every native call below and is only decoded when a
			// call reports failure.
			byte[] errorBuffer = new byte[1024 * 8];
			// With fewer scene branches than sensor branches, the last scene is held back from the
			// first loop. A single native call then handles that scene against all remaining
			// sensor branches together. Example: 2 scene branches and 5 sensor branches give one
			// call for scene 0 with sensors 0, and one call for scene 1 with sensor branches 1 to
			// 4.
			bool requiresMoreScenes = scenesInput.PathCount < sensorPositionsInput.PathCount;

			{
				// If scenes equal or outnumber sensor branches, every scene branch is processed
				// here.
				int scenesPathCount = scenesInput.PathCount - (requiresMoreScenes ? 1 : 0);
				for (int scenePathIndex = 0; scenePathIndex < scenesPathCount; ++scenePathIndex)
				{
					var scenesAtPath = scenesInput.Branches[scenePathIndex];
					var scene = scenesAtPath[0];

					// Scene branches beyond the last sensor branch reuse that last sensor branch.
					// Example: with 3 scenes and 1 sensor branch, all three scenes use sensor
					// branch 0.
					int sensorPositionPath = Math.Min(scenePathIndex, sensorPositionsInput.PathCount - 1);
					var sensorPositionsAtPath = sensorPositionsInput.Branches[sensorPositionPath];
					var sensors = new DsSensor[sensorPositionsAtPath.Count];
					for (int si = 0; si < sensorPositionsAtPath.Count; ++si)
					{
						int siClamped = Math.Min(si, sensorPositionsAtPath.Count - 1);
						var sensorPosition = sensorPositionsAtPath[siClamped].Value;
						sensors[si] = new DsSensor()
						{
							position = new DsFloat3()
							{
								x = (float)sensorPosition.X,
								y = (float)sensorPosition.Y,
								z = (float)sensorPosition.Z
							},
							normal_planar = new DsFloat2()
							{
								x = 0.0f,
								y = 0.0f
							}
						};
					}

					// The materials, sensors and error buffer are pinned so the native code gets
					// stable pointers for the duration of the call. The sensor structs are read
					// back afterwards to build the results.
					unsafe
					{
						fixed (Material* materialsUnsafe = scene.Materials)
						{
							fixed (DsSensor* sensorsUnsafe = sensors)
							{
								fixed (byte* errorBufferUnsafe = errorBuffer)
								{
									int call_result = (int)Ultralight.UltralightBindings.ultralight_compute_ds(
										scene.Handle,
										materialsUnsafe, (nuint)scene.Materials.Length,
										sensorsUnsafe, (nuint)sensors.Length,
										(float)latitude, (float)longitude,
										0.0f,
										(ushort)date.Day, (ushort)date.Month, (ushort)date.Year,
										(ushort)solarVectorCount,
										timeZone,
										(float)northAngle,
										errorBufferUnsafe,
										(nuint)errorBuffer.Length);
									// A nonzero return aborts the whole solve, and no output tree
									// is set. The buffer is decoded as UTF-8 and printed to the
									// Rhino command line.
									if (call_result != 0)
									{
										AddRuntimeMessage(
											GH_RuntimeMessageLevel.Error,
											"Internal error! (See Rhino command line for detailed message)");
										RhinoApp.WriteLine(System.Text.Encoding.UTF8.GetString(errorBuffer));
										return;
									}
								}
							}
						}
					}

					var sensorResults = sensors.Select(s => new GH_Spec_DsResultsSensor(
						s, (float)latitude, (float)longitude,
						timeZone, (ushort)date.Day, (ushort)date.Month, (ushort)date.Year, (float)northAngle))
						.ToList();
					GH_Path resultTreePath;
					// If there are more scene branches than principal paths, new paths are made by
					// incrementing the last index of the final principal path. Example: principal
					// paths {0} and {1} with scenePathIndex 3 give {1} incremented by 2, which is
					// {3}.
					if (pathCount > scenePathIndex)
						resultTreePath = paths[scenePathIndex];
					else
					{
						var lastPath = paths[pathCount - 1];
						resultTreePath = lastPath.Increment(lastPath.Length - 1, scenePathIndex - pathCount + 1);
					}
					resultTree.EnsurePath(resultTreePath);
					resultTree.AddRange(sensorResults, resultTreePath);
				}
			}

			if (requiresMoreScenes)
			{
				int lastScenesPathIndex = scenesInput.PathCount - 1;
				var scenesAtPath = scenesInput.Branches[lastScenesPathIndex];
				var scene = scenesAtPath[0];

				// First pass: counts every sensor in branches from the last scene's index onward,
				// so that one flat array can hold them all.
				int requiredSensorsTotal = 0;
				for (int sensorPositionPath = lastScenesPathIndex; sensorPositionPath < sensorPositionsInput.PathCount; ++sensorPositionPath)
				{
					int spIndex = Math.Min(sensorPositionPath, sensorPositionsInput.PathCount - 1);
					var sensorPositionsAtPath = sensorPositionsInput.Branches[spIndex];
					requiredSensorsTotal += sensorPositionsAtPath.Count;
				}
				int requiredSensorStartIndex = 0;

				var sensors = new DsSensor[requiredSensorsTotal];
				// Second pass: fills the flat array in branch order. requiredSensorStartIndex is
				// the running write position.
				for (int sensorPositionPath = lastScenesPathIndex; sensorPositionPath < sensorPositionsInput.PathCount; ++sensorPositionPath)
				{
					int spIndex = Math.Min(sensorPositionPath, sensorPositionsInput.PathCount - 1);
					var sensorPositionsAtPath = sensorPositionsInput.Branches[spIndex];
					for (int si = 0; si < sensorPositionsAtPath.Count; ++si)
					{
						int siClamped = Math.Min(si, sensorPositionsAtPath.Count - 1);
						var sensorPosition = sensorPositionsAtPath[siClamped].Value;
						sensors[requiredSensorStartIndex] = new DsSensor()
						{
							position = new DsFloat3()
							{
								x = (float)sensorPosition.X,
								y = (float)sensorPosition.Y,
								z = (float)sensorPosition.Z
							},
							normal_planar = new DsFloat2()
							{
								x = 0.0f,
								y = 0.0f
							}
						};
						++requiredSensorStartIndex;
					}
				}

				// One native call evaluates every remaining sensor against the last scene.
				unsafe
				{
					fixed (Material* materialsUnsafe = scene.Materials)
					{
						fixed (DsSensor* sensorsUnsafe = sensors)
						{
							fixed (byte* errorBufferUnsafe = errorBuffer)
							{
								int call_result = (int)Ultralight.UltralightBindings.ultralight_compute_ds(
									scene.Handle,
									materialsUnsafe, (nuint)scene.Materials.Length,
									sensorsUnsafe, (nuint)sensors.Length,
									(float)latitude, (float)longitude,
									0.0f,
									(ushort)date.Day, (ushort)date.Month, (ushort)date.Year,
									(ushort)solarVectorCount,
									timeZone,
									(float)northAngle,
									errorBufferUnsafe,
									(nuint)errorBuffer.Length);
								if (call_result != 0)
								{
									AddRuntimeMessage(
										GH_RuntimeMessageLevel.Error,
										"Internal error! (See Rhino command line for detailed message)");
									RhinoApp.WriteLine(System.Text.Encoding.UTF8.GetString(errorBuffer));
									return;
								}
							}
						}
					}
				}

				// Walks the branches again in the same order as the fill loop. This lets the
				// running index slice the flat array back into per-branch results. Example:
				// branches of 4 and 2 sensors take indices 0 to 3 and then 4 to 5.
				requiredSensorStartIndex = 0;
				for (int sensorPositionPath = lastScenesPathIndex; sensorPositionPath < sensorPositionsInput.PathCount; ++sensorPositionPath)
				{
					int spIndex = Math.Min(sensorPositionPath, sensorPositionsInput.PathCount - 1);
					var sensorPositionsAtPath = sensorPositionsInput.Branches[spIndex];
					var sensorResults = new List<GH_Spec_DsResultsSensor>(sensorPositionsAtPath.Count);
					GH_Path resultTreePath;
					// The extra-path rule matches the first loop, but it is keyed by sensor branch
					// index here rather than scene index.
					if (pathCount > sensorPositionPath)
						resultTreePath = paths[sensorPositionPath];
					else
					{
						var lastPath = paths[pathCount - 1];
						resultTreePath = lastPath.Increment(lastPath.Length - 1, sensorPositionPath - pathCount + 1);
					}
					for (int i = 0; i < sensorPositionsAtPath.Count; ++i)
					{
						sensorResults.Add(new GH_Spec_DsResultsSensor(
							sensors[requiredSensorStartIndex],
							(float)latitude, (float)longitude,
							timeZone, (ushort)date.Day, (ushort)date.Month, (ushort)date.Year, (float)northAngle));
						++requiredSensorStartIndex;
					}
					resultTree.EnsurePath(resultTreePath);
					resultTree.AddRange(sensorResults, resultTreePath);
				}
			}

			// Writes the output only when every native call has succeeded, since each failure
			// returns before this point.
			DA.SetDataTree(OUT_PARAM_SENSOR_VALUES, resultTree);
		}

		public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
		{
			// Menu items depend on the license state. Without a session, the menu offers entry or
			// purchase of a key. With a session, it offers removal.
			if (!License.HasSession("ultralight"))
			{
				GH_DocumentObject.Menu_AppendItem(
					menu,
					"Enter License Key",
					delegate (object _, EventArgs _)
				{
					// Asks for the key dialog to be shown on the next acquire. It then acquires
					// and expires the document so SolveInstance runs again under the new state.
					License.DisplayProductKeyDialogOnNextAcquireSessionIfNecessary();
					License.AcquireSession(Config.Company, Config.Title, "ultralight", "ultralight");
					Instances.ActiveCanvas.Document.ExpireSolution();
				});
				GH_DocumentObject.Menu_AppendItem(
					menu,
					"Get License Key",
					delegate (object _, EventArgs _)
				{
					try
					{
						// Opens the page through the shell. Any exception is caught and reported
						// in a dialog rather than propagated.
						System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/license") { UseShellExecute = true });
					}
					catch (Exception)
					{
						Dialogs.ShowMessage("Error opening URL: https://vendor.example/license", "Error message");
					}
				});
			}
			else
			{
				GH_DocumentObject.Menu_AppendItem(
					menu,
					"Remove License Key",
					delegate (object _, EventArgs _)
				{
					// The session is dropped only after the user confirms. Either answer leaves a
					// runtime message on the component.
					if (MessageBox.Show("Are you sure you want to remove the license key?\nA new valid license key will need to be provided to restore full functionality.", "Remove License Key", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						License.DropSession("ultralight");
						Instances.ActiveCanvas.Document.ExpireSolution();
						AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "License key removed.");
					}
					else
					{
						AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "License key preserved.");
					}
				});
			}

			// The base items are appended after the license items, so those appear first in the
			// menu.
			base.AppendAdditionalMenuItems(menu);
		}
	}
}
