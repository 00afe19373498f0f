/*
 * Pairs a triangle mesh with a material record so scene geometry can move through Grasshopper, be
 * saved to and restored from an archive, be transformed and be previewed. Write stores the mesh as
 * a Rhino byte array followed by the material type and three float parameters. Read restores them
 * in the same order and returns false at the first piece that is missing or cannot be converted.
 * What p0, p1 and p2 mean depends on the material type, and the shaded preview picks its colour
 * from the same type. Duplicates share the mesh object, while Transform works on a copy.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Drawing;

namespace Ultralight
{
    /// <summary>
    /// Reports itself as geometric goo, so Grasshopper can ask it for bounding boxes and
    /// transforms.
    /// </summary>
    public class GH_SceneGeometry : IGH_Goo, GH_IO.GH_ISerializable, IGH_GeometricGoo, IGH_PreviewData
    {
        /// <summary>
        /// Starts with an empty mesh and a default material.
        /// </summary>
        public GH_SceneGeometry()
        {
            this.Mesh = new Mesh();
            this.Material = default(Material);
        }
        internal GH_SceneGeometry(Mesh mesh, Material material)
        {
            this.Mesh = mesh;
            this.Material = material;
        }
        public bool IsValid
        {
            get
            {
                return true;
            }
        }

        public string IsValidWhyNot
        {
            get
            {
                return "Always valid.";
            }
        }

        public string TypeName
        {
            get
            {
                return "Scene Geometry";
            }
        }

        public string TypeDescription
        {
            get
            {
                return "A Triangle Mesh with an applied Material for Daylight Factor and Direct Sunlight evaluation and for Rendering.";
            }
        }

        public bool CastFrom(object source)
        {
            return false;
        }
        public bool CastTo<T>(out T target)
        {
            target = default(T);
            return false;
        }
        /// <summary>
        /// Passes the same Mesh object, so changes to the mesh through either instance show in
        /// both; DuplicateGeometry behaves the same way.
        /// </summary>
        public IGH_Goo Duplicate()
        {
            return new GH_SceneGeometry(Mesh, Material);
        }
        public IGH_GooProxy EmitProxy()
        {
            return null;
        }
        public object ScriptVariable()
        {
            return this;
        }
        /// <summary>
        /// Reads the parameters according to type: for Lambertian p0 is reflectance; for
        /// Transparent p0 to p2 are transmittance, front and back reflectance; for Translucent p0
        /// is transmittance; any other type reaches the generic message after the switch.
        /// </summary>
        public override string ToString()
        {
            int triangleCount = this.Mesh.Faces.TriangleCount;
            switch (this.Material.ty)
            {
                case MaterialType.Lambertian:
                    {
                        float reflectance = this.Material.p0;
                        return string.Format("Scene Geometry with {0} triangles and Lambertian Material with Reflectance = {1}", triangleCount, reflectance);
                    }
                case MaterialType.Transparent:
                    {
                        float transmittance = this.Material.p0;
                        float frontReflectance = this.Material.p1;
                        float backReflectance = this.Material.p2;
                        return string.Format("Scene Geometry with {0} triangles and Transparent Material with Transmittance = {1}, Front Reflectance = {2}, Back Reflectance = {3}.", new object[] { triangleCount, transmittance, frontReflectance, backReflectance });
                    }
                case MaterialType.Translucent:
                    {
                        float transmittance = this.Material.p0;
                        return string.Format("Scene Geometry with {0} triangles and Translucent diffuse Material with Transmittance = {1}.", triangleCount, transmittance);
                    }
                default:
                    break;
            }
            return string.Format("Scene Geometry with {0} triangles and an unknown Material", triangleCount);
        }
        /// <summary>
        /// Serializes the mesh in Rhino's common-object byte format and returns false if that gives
        /// null or throws, before any material entry is written.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            try
            {
                byte[] meshData = GH_Convert.CommonObjectToByteArray(this.Mesh);
                if (meshData == null)
                {
                    return false;
                }
                writer.SetByteArray("Mesh", meshData);
            }
            catch
            {
                return false;
            }
            // Stores the type through Convert as a 64-bit integer and all three parameters as
            // singles, whether or not the type uses them.
            writer.SetInt64("MaterialType", Convert.ToInt64(this.Material.ty));
            writer.SetSingle("MaterialP0", this.Material.p0);
            writer.SetSingle("MaterialP1", this.Material.p1);
            writer.SetSingle("MaterialP2", this.Material.p2);
            return true;
        }
        /// <summary>
        /// The mesh is assigned as soon as it decodes, so a later failure returns false with the
        /// new mesh already in place.
        /// </summary>
        public bool Read(GH_IReader reader)
        {
            byte[] meshData = reader.GetByteArray("Mesh");
            try
            {
                Mesh mesh = GH_Convert.ByteArrayToCommonObject<Mesh>(meshData);
                if (mesh == null)
                {
                    return false;
                }
                this.Mesh = mesh;
            }
            catch
            {
                return false;
            }
            long materialTypeValue = 0L;
            if (!reader.TryGetInt64("MaterialType", ref materialTypeValue))
            {
                return false;
            }
            // Convert.ToUInt32 throws for values outside the unsigned 32-bit range, and the catch
            // turns that, or any exception from the enum check, into false.
            try
            {
                uint materialType = Convert.ToUInt32(materialTypeValue);
                if (!Enum.IsDefined(typeof(MaterialType), materialType))
                {
                    return false;
                }
                this.Material.ty = (MaterialType)materialType;
            }
            catch
            {
                return false;
            }
            // Each parameter is read straight into the material field by ref, so a failure at P1
            // leaves P0 already updated.
            if (!reader.TryGetSingle("MaterialP0", ref this.Material.p0))
            {
                return false;
            }
            if (!reader.TryGetSingle("MaterialP1", ref this.Material.p1))
            {
                return false;
            }
            if (!reader.TryGetSingle("MaterialP2", ref this.Material.p2))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Uses the fast box, without the accurate option, as ClippingBox also does.
        /// </summary>
        public BoundingBox Boundingbox
        {
            get
            {
                return this.Mesh.GetBoundingBox(false);
            }
        }
        public Guid ReferenceID { get; set; }
        /// <summary>
        /// Geometry is never referenced and always counts as loaded, so both LoadGeometry overloads
        /// have nothing to do and return false.
        /// </summary>
        public bool IsReferencedGeometry
        {
            get
            {
                return false;
            }
        }

        public bool IsGeometryLoaded
        {
            get
            {
                return true;
            }
        }
        public void ClearCaches()
        {
        }
        public IGH_GeometricGoo DuplicateGeometry()
        {
            return new GH_SceneGeometry(Mesh, this.Material);
        }
        /// <summary>
        /// Measures the mesh as if transformed by xform without changing it.
        /// </summary>
        public BoundingBox GetBoundingBox(Transform xform)
        {
            return this.Mesh.GetBoundingBox(xform);
        }

        public bool LoadGeometry()
        {
            return false;
        }
        public bool LoadGeometry(RhinoDoc doc)
        {
            return false;
        }
        /// <summary>
        /// Returns this same instance without applying the morph.
        /// </summary>
        public IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            return this;
        }
        /// <summary>
        /// Copies the mesh before transforming it, so this instance and any duplicates sharing its
        /// mesh keep their geometry; the material is carried over unchanged.
        /// </summary>
        public IGH_GeometricGoo Transform(Transform xform)
        {
            Mesh mesh = new Mesh();
            mesh.CopyFrom(this.Mesh);
            mesh.Transform(xform);
            return new GH_SceneGeometry(mesh, this.Material);
        }
        public BoundingBox ClippingBox
        {
            get
            {
                return this.Mesh.GetBoundingBox(false);
            }
        }
        /// <summary>
        /// Picks the display colour and transparency from the material type: grey at 0.6 for
        /// Lambertian, cyan at 0.92 for Transparent, antique white at 0.92 for Translucent and
        /// orange-red at 0.75 for any other type. The second DisplayMaterial argument is
        /// transparency, so higher values draw more see-through.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            switch (this.Material.ty)
            {
                case MaterialType.Lambertian:
                    {
                        DisplayMaterial dispMat = new DisplayMaterial(Color.Gray, 0.6);
                        args.Pipeline.DrawMeshShaded(Mesh, dispMat);
                        return;
                    }
                case MaterialType.Transparent:
                    {
                        DisplayMaterial dispMat = new DisplayMaterial(Color.Cyan, 0.92);
                        args.Pipeline.DrawMeshShaded(this.Mesh, dispMat);
                        return;
                    }
                case MaterialType.Translucent:
                    {
                        DisplayMaterial dispMat = new DisplayMaterial(Color.AntiqueWhite, 0.92);
                        args.Pipeline.DrawMeshShaded(this.Mesh, dispMat);
                        return;
                    }
                default:
                    {
                        DisplayMaterial dispMat = new DisplayMaterial(Color.OrangeRed, 0.750);
                        args.Pipeline.DrawMeshShaded(this.Mesh, dispMat);
                        return;
                    }
            }
        }
        /// <summary>
        /// Draws the mesh edges in the colour that Grasshopper passes in the preview arguments.
        /// </summary>
        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            args.Pipeline.DrawMeshWires(this.Mesh, args.Color);
        }
        /// <summary>
        /// Public and mutable, and possibly shared with duplicates; Transform builds a new mesh
        /// instead of changing it.
        /// </summary>
        public Mesh Mesh;
        internal Material Material;
    }
}
