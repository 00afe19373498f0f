/*
 * Holds Direct Sunlight sensor result objects as a Grasshopper parameter that can be previewed as
 * coloured meshes and baked into a Rhino document. OnVolatileDataCollected marks the clipping box
 * and the merged preview mesh stale, and each is rebuilt lazily on its next use, then reused until
 * data is collected again. Both are derived from each result's Shaded and Lit preview meshes. No
 * wires are drawn. Baking lets every stored item that can bake itself do so and collects the ids
 * it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Ultralight
{
    public class GH_Spec_DsResultsSensorParameter : GH_PersistentParam<GH_Spec_DsResultsSensor>, IGH_PreviewObject, IGH_BakeAwareObject
    {
        /// <summary>
        /// True after new data arrives; DrawViewportMeshes clears it once _previewMesh is rebuilt,
        /// and until then the old mesh is not redrawn.
        /// </summary>
        bool _previewNeedsUpdate;
        /// <summary>
        /// Combined Shaded and Lit meshes of the sensor results in volatile data.
        /// </summary>
        Mesh _previewMesh;

        /// <summary>
        /// Staleness flag for _clippingBox, set and cleared like _previewNeedsUpdate.
        /// </summary>
        bool _clippingBoxNeedsUpdate;
        BoundingBox _clippingBox;


        public GH_Spec_DsResultsSensorParameter() : base(
			"DS Sensor Results", "DSSenRes",
			"Direct Sunlight results for Sensor." ,
            Config.Company + " " + Config.Title, "Parameters")
        {
            // Starting both flags true forces the first draw and the first clipping box read to
            // build real caches; the placeholders set here are replaced before use.
            _previewNeedsUpdate = true;
            _previewMesh = new Mesh();
            _clippingBoxNeedsUpdate = true;
            _clippingBox = new BoundingBox();
        }

        protected override void OnVolatileDataCollected()
        {
            base.OnVolatileDataCollected();
            // Resetting the flags here makes the next viewport pass reflect the newly collected
            // results instead of stale geometry.
            _clippingBoxNeedsUpdate = true;
            _previewNeedsUpdate = true;
        }

        public override GH_Exposure Exposure
        {
            // Sixth exposure group of the toolbar.
            get { return GH_Exposure.senary; }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Properties.Icon_GH_Spec_DsResultsSensorParameter; }
        }

        public override Guid ComponentGuid
        {
            // Saved definitions use this fixed id to find the parameter type.
            get { return new Guid("7D4BC387-4B33-4773-94CA-3E0A806C55A7"); }
        }

        protected override GH_GetterResult Prompt_Plural(ref List<GH_Spec_DsResultsSensor> values)
        {
            // Results cannot be chosen from Rhino: an empty list and cancel leave the parameter
            // unchanged.
            values = new List<GH_Spec_DsResultsSensor>();
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref GH_Spec_DsResultsSensor value)
        {
            // An empty value and cancel, as in the plural prompt.
            value = new GH_Spec_DsResultsSensor();
            return GH_GetterResult.cancel;
        }
        #region "Additional code for PREVIEW INTERFACES."

        public bool Hidden { get; set; }

        public bool IsPreviewCapable => true;
        
        public BoundingBox ClippingBox
        {
            get
            {
                // Recomputed only when data has changed; otherwise the stored box is returned.
                if ( _clippingBoxNeedsUpdate )
                {
                    // Stays BoundingBox.Empty when no item is a sensor result.
                    BoundingBox cbox = BoundingBox.Empty;
                    // AllData(true) leaves out nulls, and the type test filters out other item
                    // types.
                    foreach ( var obj in VolatileData.AllData(true) )
                    {
                        if ( !(obj is GH_Spec_DsResultsSensor sensorResult) )
                            continue;

                        cbox.Union( sensorResult.PreviewMeshes.Shaded.GetBoundingBox(false) );
                        cbox.Union( sensorResult.PreviewMeshes.Lit.GetBoundingBox(false) );
                    }

                    // Persistent values are framed too, while the drawn mesh uses volatile data
                    // alone.
                    foreach ( var obj in this.PersistentData )
                    {
                        if ( !(obj is GH_Spec_DsResultsSensor sensorResult) )
                            continue;

                        cbox.Union( sensorResult.PreviewMeshes.Shaded.GetBoundingBox(false) );
                        cbox.Union( sensorResult.PreviewMeshes.Lit.GetBoundingBox(false) );
                    }

                    this._clippingBoxNeedsUpdate = false;
                    this._clippingBox = cbox;
                }

                return _clippingBox;
            }
        }

        /// <summary>
        /// Left empty on purpose: sensor results are shown only as coloured meshes.
        /// </summary>
        public void DrawViewportWires(IGH_PreviewArgs args) {
        }


        public void DrawViewportMeshes( IGH_PreviewArgs args )
        {

            if (_previewNeedsUpdate)
            {
                // Start from a new mesh so that nothing from the last solution survives.
                _previewMesh = new Mesh();

                // Running vertex count of _previewMesh, used to shift each result's face indices
                // onto its copied vertices.
                int index = 0;

                // With AllData(false) nulls are included; the type test skips them.
                foreach (var obj in VolatileData.AllData(false))
                {

                    if( !(obj is GH_Spec_DsResultsSensor sensorResult) )
                        continue;
                    
                    // Shaded and Lit are merged first so one offset applies to both parts.
                    Mesh resultMesh = new Mesh();
                    resultMesh.Append( sensorResult.PreviewMeshes.Shaded );
                    resultMesh.Append( sensorResult.PreviewMeshes.Lit );

                    _previewMesh.Vertices.AddVertices(resultMesh.Vertices);

                    // Example: with 12 vertices already copied, a quad 0,1,2,3 becomes
                    // 12,13,14,15.
                    foreach( MeshFace face in resultMesh.Faces )
                    {
                        if( face.IsQuad )
                            _previewMesh.Faces.AddFace( face.A + index, face.B + index, face.C + index, face.D + index );
                        else
                            _previewMesh.Faces.AddFace( face.A + index, face.B + index, face.C + index );
                    }
                    // Normals and colours follow those of earlier results, in this result's vertex
                    // order.
                    foreach( Vector3f normal in resultMesh.Normals )
                        _previewMesh.Normals.Add(normal);
                    foreach( System.Drawing.Color color in resultMesh.VertexColors )
                        _previewMesh.VertexColors.Add(color);
                    
                    // Moves the offset past this result's vertices for the next one.
                    index += resultMesh.Vertices.Count;

                }

                _previewNeedsUpdate = false;
            }
            
            // Drawn with per-vertex colours rather than a shaded material.
            args.Display.DrawMeshFalseColors(_previewMesh);

        }
        #endregion

        #region IGH_BakeAwareInterface

        public bool IsBakeCapable => true;

        public void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
        {
            // Null attributes here are replaced by document defaults in the overload below.
            BakeGeometry(doc, null, obj_ids);
        }
        public void BakeGeometry(RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids)
        {
            if (att == null)
                att = doc.CreateDefaultAttributes();

            // Items that do not implement IGH_BakeAwareObject are skipped silently.
            foreach (var item in m_data)
            {
                if (!(item is IGH_BakeAwareObject baked)) 
                    continue;
                
                // A separate list per item; its ids are then added to obj_ids, which only grows.
                List<Guid> bakedIds = new List<Guid>();
                baked.BakeGeometry(doc, att, bakedIds);

                obj_ids.AddRange( bakedIds );
            }
        }

        #endregion

    }
}
