/*
 * A Grasshopper component that outputs the factor converting lengths in the active Rhino
 * document's model units to a chosen unit system, plus the document unit's name. When Listen to
 * Changes is true it attaches a handler to the static RhinoDoc.DocumentPropertiesChanged event.
 * That handler expires the solution only when the model unit system differs from the last one
 * recorded. SubscribeToEvents and UnsubscribeFromEvents keep _isListening and _subscribedDoc in
 * step. SolveInstance, removal from the canvas and closing the Grasshopper document all detach the
 * handler, so it is neither left behind nor added twice.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;

namespace Ultralight
{
    public class GH_Spec_UnitConversionFactor : GH_Component
    {
        /// <summary>
        /// Set and cleared together with _subscribedDoc; true means the handler is currently
        /// attached.
        /// </summary>
        private bool _isListening = false;
        private RhinoDoc _subscribedDoc = null;
        /// <summary>
        /// Last unit system seen, updated on subscribe, on every solve and in the handler, so
        /// property changes that leave units alone do not trigger a recompute.
        /// </summary>
        private UnitSystem _lastKnownUnits;

        private const int PARAM_IN_TARGET_UNITS = 0;
        private const int PARAM_IN_LISTEN_TO_CHANGES = 1;

        private const int PARAM_OUT_FACTOR = 0;
        private const int PARAM_OUT_UNIT_NAME = 1;

        public GH_Spec_UnitConversionFactor()
          : base("Scene", "Scene",
              "Compute the conversion factor between Rhino document units and target units.",
              Config.Company + " " + Config.Title, "Scene")
        {
            Message = Config.VersionHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.septenary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_UnitConversionFactor;

        public override Guid ComponentGuid => new Guid("fcb717e1-fc6e-4e5b-86ac-3114c2316f36");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Every UnitSystem member appears twice: as "number = name" lines in the description
            // and as named values on the integer input.
            Array unitSystems = Enum.GetValues(typeof(UnitSystem));
            string details = "Target units for conversion.\n";
            foreach (var usObj in unitSystems)
            {
                int key = Convert.ToInt32(usObj);
                string name = Enum.GetName(typeof(UnitSystem), usObj);
                details += string.Format("{0} = {1}\n", key, name);
            }
            pManager.AddIntegerParameter("Target Units", "TU",
                details,
                GH_ParamAccess.item, Convert.ToInt32(UnitSystem.Meters));

            pManager.AddBooleanParameter("Listen to Changes", "LC",
                "When true, the component will automatically update when the document units change.",
                GH_ParamAccess.item, true);

            if (pManager[PARAM_IN_TARGET_UNITS] is Param_Integer param)
            {
                foreach (var us in unitSystems)
                {
                    int key = Convert.ToInt32(us);
                    string name = Enum.GetName(typeof(UnitSystem), us);
                    param.AddNamedValue(name, key);
                }
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Conversion Factor", "CF",
                "Conversion factor from the Rhino document units to the target units.",
                GH_ParamAccess.item);

            pManager.AddTextParameter("Unit Name", "UN",
                "Name of the Rhino document unit.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int targetUnits = 0;
            bool shouldListenToChanges = false;

            if (!DA.GetData(PARAM_IN_TARGET_UNITS, ref targetUnits))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get target units.");
                return;
            }

            if (!DA.GetData(PARAM_IN_LISTEN_TO_CHANGES, ref shouldListenToChanges))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to get listen to changes parameter.");
                return;
            }

            // Rejects values outside 0 to 255 before the byte cast: 256 would wrap to 0, differ
            // from 256, and fail here instead of becoming a valid unit.
            if (targetUnits != (byte)targetUnits || !Enum.IsDefined(typeof(UnitSystem), (byte)targetUnits))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid target units value.");
                return;
            }

            RhinoDoc activeDoc = RhinoDoc.ActiveDoc;
            if (activeDoc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document.");
                return;
            }

            // Unsubscribing first keeps the handler attached at most once, also when the active
            // document has changed since the last subscription.
            if (shouldListenToChanges && (!_isListening || _subscribedDoc != activeDoc))
            {
                UnsubscribeFromEvents();
                SubscribeToEvents(activeDoc);
            }
            else if (!shouldListenToChanges && _isListening)
            {
                UnsubscribeFromEvents();
            }

            UnitSystem currentUnits = activeDoc.ModelUnitSystem;
            UnitSystem targetUnitSystem = (UnitSystem)Convert.ToByte(targetUnits);

            _lastKnownUnits = currentUnits;

            // Factor from document units to target units: a document in millimeters with target
            // meters gives 0.001.
            double conversionFactor = RhinoMath.UnitScale(currentUnits, targetUnitSystem);
            string unitName = currentUnits.ToString();

            DA.SetData(PARAM_OUT_FACTOR, conversionFactor);
            DA.SetData(PARAM_OUT_UNIT_NAME, unitName);
        }

        /// <summary>
        /// Detaching here stops the static event from calling into a component that is no longer on
        /// the canvas.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            UnsubscribeFromEvents();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            if (context == GH_DocumentContext.Close)
            {
                UnsubscribeFromEvents();
            }
            base.DocumentContextChanged(document, context);
        }

        private void SubscribeToEvents(RhinoDoc doc)
        {
            // With a null document nothing is attached and the listening state stays as it was.
            if (doc == null) return;

            try
            {
                RhinoDoc.DocumentPropertiesChanged += OnDocumentUnitsChanged;
                _subscribedDoc = doc;
                _isListening = true;
                _lastKnownUnits = doc.ModelUnitSystem;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to subscribe to document events: " + ex.Message);
            }
        }

        private void UnsubscribeFromEvents()
        {
            // Acts only when a document is recorded; the finally block clears the state even if
            // removing the handler threw.
            if (_subscribedDoc != null)
            {
                try
                {
                    RhinoDoc.DocumentPropertiesChanged -= OnDocumentUnitsChanged;
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to unsubscribe from document events: " + ex.Message);
                }
                finally
                {
                    _subscribedDoc = null;
                    _isListening = false;
                }
            }
        }

        private void OnDocumentUnitsChanged(object sender, DocumentEventArgs e)
        {
            var doc = e.Document;
            // The event fires for any property change; only a change of model units against
            // _lastKnownUnits counts.
            if (doc != null && doc.ModelUnitSystem != _lastKnownUnits)
            {
                _lastKnownUnits = doc.ModelUnitSystem;

                // OnPingDocument is null when the component is not in a Grasshopper document; then
                // only the units are recorded and no new solution is requested.
                if (OnPingDocument() != null)
                {
                    ExpireSolution(true);
                }
            }
        }
    }
}
