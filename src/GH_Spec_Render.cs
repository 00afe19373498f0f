/*
 * Checks the render inputs in a fixed order: scene, camera points, image size, rays per pixel,
 * bounce count and sky type. It stops at the first bad one with a runtime message. The accepted
 * values are packed into a Camera struct and passed to the native ultralight_compute_camera_image
 * call, together with the scene's native handle and its material array. That call fills a
 * width-by-height array of packed 32-bit pixels. On a nonzero result, the UTF-8 text the native
 * side wrote into the error buffer is printed to the Rhino command line. Otherwise the pixel array
 * is wrapped as a render image and set on the single output.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;

namespace Ultralight
{
    public class GH_Spec_Render : GH_Component
    {
        /// <summary>
        /// Only these counts pass validation in SolveInstance; a value such as 3 or 64 is rejected
        /// before the native call is reached.
        /// </summary>
        private static readonly int[] AllowedRaysPerPixel = { 1, 2, 4, 8, 12, 16, 32 };
        /// <summary>
        /// Built once from the array so the input description and the error message list the same
        /// values, rendered as "1, 2, 4, 8, 12, 16, 32".
        /// </summary>
        private static readonly string AllowedRaysPerPixelString = string.Join(", ", AllowedRaysPerPixel);

        /// <summary>
        /// Indices into the input list; they must follow the order of the Add calls in
        /// RegisterInputParams, so reordering those calls means renumbering these.
        /// </summary>
        private const int IN_PARAM_SCENE = 0;
        private const int IN_PARAM_CAMERA_POSITION = 1;
        private const int IN_PARAM_CAMERA_LOOK_AT = 2;
        private const int IN_PARAM_WIDTH = 3;
        private const int IN_PARAM_HEIGHT = 4;
        private const int IN_PARAM_RAYS_PER_PIXEL = 5;
        private const int IN_PARAM_RAY_BOUNCES = 6;
        private const int IN_PARAM_SKY_TYPE = 7;

        private const int OUT_PARAM_CAMERA_IMAGE = 0;

        /// <summary>
        /// Threshold on the squared distance between camera position and target, below which the
        /// two points count as identical; the check runs before Unitize so a zero-length vector
        /// never becomes the direction.
        /// </summary>
        private const double MIN_CAMERA_DIRECTION_SQUARE_LENGTH = 1.1920929e-07;
        /// <summary>
        /// Capacity in bytes of the buffer the native call may write an error message into; its
        /// length is passed alongside the pointer.
        /// </summary>
        private const int ERROR_BUF_SIZE = 8192;

        public GH_Spec_Render()
            : base("Render", "Render", "Render a camera view of a Scene, illuminated with a standard overcast sky.", Config.Company + " " + Config.Title, "Render")
        {
            Message = Config.VersionHint
                + "\n" + Config.UltralightForSpecialistsHint;
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Icon_GH_Spec_Render;

        /// <summary>
        /// Identifies the component in saved Grasshopper definitions, so changing it stops existing
        /// files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2158fdca-4e97-46a4-b8d8-59252fa09262");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new GH_Spec_SceneParameter(), "Scene", "Scene", "A Scene for Rendering.", GH_ParamAccess.item);
            pManager.AddPointParameter("Camera Position", "CamPos", "The Point the Camera is located at.", GH_ParamAccess.item);
            pManager.AddPointParameter("Camera Target", "CamTgt", "The Point the Camera is looking at.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Width", "W", "Image width in pixels.", GH_ParamAccess.item, 400);
            pManager.AddIntegerParameter("Height", "H", "Image height in pixels.", GH_ParamAccess.item, 400);
            pManager.AddIntegerParameter("Rays Per Pixel", "Rays", "Number of rays shot for each pixel in the image.\nValid values are " + AllowedRaysPerPixelString + ".", GH_ParamAccess.item, 4);
            pManager.AddIntegerParameter("Bounce Count", "Bounces", "Number of times rays bounce off of surfaces before expiring.", GH_ParamAccess.item, 4);
            pManager.AddIntegerParameter("Sky Type", "Sky", "Sky type for rendering.\nUse right click to select from list.\n\n0 = Constant sky\n1 = CIE Type 1 - Traditional Standard Sky\n16 = CIE Type 16 - Traditional Overcast Sky\n", GH_ParamAccess.item, 1);
            // The named values fill the right-click list mentioned in the description; any number
            // picked must still be a declared SkyType value or SolveInstance rejects it.
            pManager[IN_PARAM_SKY_TYPE].Optional = true;
            if (pManager[IN_PARAM_SKY_TYPE] is Grasshopper.Kernel.Parameters.Param_Integer integer)
            {
                integer.AddNamedValue("Constant sky", 0);
                integer.AddNamedValue("CIE Type 1 - Traditional Standard Sky", 1);
                integer.AddNamedValue("CIE Type 16 - Traditional Overcast Sky", 16);
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new GH_Spec_RenderImageParameter(), "Rendered Image", "Img", "Rendered Image from a camera and a Scene.", GH_ParamAccess.item);
        }

        protected override unsafe void SolveInstance(IGH_DataAccess DA)
        {
            var doc = RhinoDoc.ActiveDoc;
            // Only warns and carries on; coordinates are passed through unscaled, so values in
            // other units are not converted.
            if (doc is not null && doc.ModelUnitSystem != Rhino.UnitSystem.Meters)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The document units are not set to meters. Ensure all dimensions are in meters.");
            }

            GH_Spec_Scene? scene = null;
            // A failed collection returns with a warning, while a null or invalid scene is
            // reported as an error.
            if (!DA.GetData(IN_PARAM_SCENE, ref scene))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Scene.");
                return;
            }
            if (scene is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scene must not be null.");
                return;
            }
            if (!scene.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scene must be valid.");
                return;
            }

            Rhino.Geometry.Point3d cameraPosition = new Rhino.Geometry.Point3d();
            bool cameraPositionFound = DA.GetData(IN_PARAM_CAMERA_POSITION, ref cameraPosition);

            Rhino.Geometry.Point3d cameraTarget = new Rhino.Geometry.Point3d();
            bool cameraTargetFound = DA.GetData(IN_PARAM_CAMERA_LOOK_AT, ref cameraTarget);

            // Both points are collected first so one message covers either or both being missing.
            if (!cameraPositionFound || !cameraTargetFound)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Must provide both Camera Location and Target points.");
                return;
            }

            Rhino.Geometry.Vector3d direction = cameraTarget - cameraPosition;
            // Compared on the squared length, so no square root is taken; for example, points
            // 0.0001 apart give 1e-8, which is below the threshold and rejected.
            if (direction.SquareLength < MIN_CAMERA_DIRECTION_SQUARE_LENGTH)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Camera Location and Target can't be identical.");
                return;
            }

            // Only this normalized direction reaches the camera; the target point itself is not
            // passed on.
            direction.Unitize();

            int width = 0;
            if (!DA.GetData(IN_PARAM_WIDTH, ref width))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Width.");
                return;
            }

            int height = 0;
            if (!DA.GetData(IN_PARAM_HEIGHT, ref height))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Height.");
                return;
            }

            // Capped at ushort.MaxValue (65535) because both sizes are cast to ushort for the
            // native call and the image constructor, and the unchecked cast would wrap a larger
            // value.
            if (height <= 0 || width <= 0 || height > ushort.MaxValue || width > ushort.MaxValue)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Each resolution dimension must be in range [1 to {ushort.MaxValue}] pixels.");
                return;
            }

            int raysPerPixel = 0;
            if (!DA.GetData(IN_PARAM_RAYS_PER_PIXEL, ref raysPerPixel))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Rays Per Pixel.");
                return;
            }
            // Plain membership test against the allowed set, so 4 passes and 5 does not.
            if (!AllowedRaysPerPixel.Contains(raysPerPixel))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The number of rays per pixel must be one of " + AllowedRaysPerPixelString + ".");
                return;
            }

            int rayBounceCount = 0;
            if (!DA.GetData(IN_PARAM_RAY_BOUNCES, ref rayBounceCount))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Bounce Count.");
                return;
            }
            // Zero bounces are accepted; the upper bound again comes from the ushort cast below.
            if (rayBounceCount < 0 || rayBounceCount > ushort.MaxValue)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The number of bounces must be in range [0 to {ushort.MaxValue}].");
                return;
            }

            int skyTypeInt = 0;
            if (!DA.GetData(IN_PARAM_SKY_TYPE, ref skyTypeInt))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to collect Sky Type.");
                return;
            }
            // The range test runs first so the byte cast cannot truncate; without it, 257 would
            // become 1 and pass as a valid sky. Because a byte is passed, SkyType's underlying
            // type must be byte or IsDefined throws.
            if (skyTypeInt < 0 || skyTypeInt > 255 || !Enum.IsDefined(typeof(SkyType), (byte)skyTypeInt))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Sky Type.");
                return;
            }

            // Double coordinates are narrowed to float for the Camera struct; film width, height
            // and distance are fixed at 1 and are not exposed as inputs.
            Camera camera = new Camera();
            camera.position.x = (float)cameraPosition.X;
            camera.position.y = (float)cameraPosition.Y;
            camera.position.z = (float)cameraPosition.Z;
            camera.direction.x = (float)direction.X;
            camera.direction.y = (float)direction.Y;
            camera.direction.z = (float)direction.Z;
            camera.film_w = 1.0f;
            camera.film_h = 1.0f;
            camera.film_distance = 1.0f;

            // One packed 32-bit value per pixel, filled in place by the native call and read row
            // by row by the preview component.
            uint[] image = new uint[width * height];

            byte[] error = new byte[ERROR_BUF_SIZE];
            // fixed pins the managed arrays so the garbage collector cannot move them while native
            // code holds the raw pointers; the pointers are valid only inside this block.
            fixed (Material* materialsPtr = scene.Materials)
            fixed (uint* imagePtr = image)
            fixed (byte* errorPtr = error)
            {
                // unchecked makes the integer casts below wrap rather than throw; the values were
                // already range-checked above.
                unchecked
                {
                    var result = UltralightBindings.ultralight_compute_camera_image(
                        scene.Handle, materialsPtr, (UIntPtr)scene.Materials.Length, &camera, imagePtr,
                        (ushort)width, (ushort)height, (ushort)raysPerPixel, (ushort)rayBounceCount,
                        (SkyType)skyTypeInt, errorPtr, (UIntPtr)error.Length);
                    // Any nonzero status counts as failure; the whole error buffer is decoded as
                    // UTF-8 and written to the command line, and the output is left unset.
                    if ((uint)result != 0u)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Internal error! (See Rhino command line for detailed message)");
                        RhinoApp.WriteLine(System.Text.Encoding.UTF8.GetString(error));
                        return;
                    }
                }
            }

            // Reached only after success, so every failed branch above leaves the output empty.
            GH_Spec_RenderImage renderImage = new GH_Spec_RenderImage(image, (ushort)width, (ushort)height);
            DA.SetData(OUT_PARAM_CAMERA_IMAGE, renderImage);
        }
    }
}
