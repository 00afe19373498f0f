/*
 * Wraps a single SatisfactionLevel so it can travel through Grasshopper, be stored in an archive
 * as an integer and be cast to Grasshopper's integer or number goo. The default instance holds
 * Insufficient; otherwise the level is set at construction or replaced by a successful Read.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;

namespace Ultralight
{
    /// <summary>
    /// Has no preview interface, so it is drawn as nothing.
    /// </summary>
    public class GH_Des_EN_SatisfactionLevel : IGH_Goo, GH_IO.GH_ISerializable
    {
        internal SatisfactionLevel SatisfactionLevel
        {
            get
            {
                return this._satisfactionLevel;
            }
        }
        public GH_Des_EN_SatisfactionLevel()
        {
            this._satisfactionLevel = SatisfactionLevel.Insufficient;
        }
        internal GH_Des_EN_SatisfactionLevel(SatisfactionLevel satisfactionLevel)
        {
            this._satisfactionLevel = satisfactionLevel;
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
                return "Always valid";
            }
        }
        public string TypeName
        {
            get
            {
                return "Satisfaction Level";
            }
        }
        public string TypeDescription
        {
            get
            {
                return "Satisfaction Level according to EN 17037:2018+A1:2021 applicable to Daylight Factor results per sensor and Direct Sunlight results per apartment, room and window.";
            }
        }
        public bool CastFrom(object source)
        {
            return false;
        }
        /// <summary>
        /// Checks GH_Integer before GH_Number, so a target type both satisfy, such as IGH_Goo or
        /// object, receives a GH_Integer; in both cases the level is converted through byte to its
        /// numeric value.
        /// </summary>
        public bool CastTo<T>(out T target)
        {
            if (typeof(T).IsAssignableFrom(typeof(GH_Integer)))
            {
                GH_Integer gh_Integer = new GH_Integer((byte)this.SatisfactionLevel);
                target = (T)(object)gh_Integer;
                return true;
            }
            if (typeof(T).IsAssignableFrom(typeof(GH_Number)))
            {
                GH_Number gh_Number = new GH_Number((byte)this.SatisfactionLevel);
                target = (T)(object)gh_Number;
                return true;
            }
            target = default(T);
            return false;
        }
        /// <summary>
        /// The level is copied by value, so the duplicate is independent.
        /// </summary>
        public IGH_Goo Duplicate()
        {
            return new GH_Des_EN_SatisfactionLevel(this.SatisfactionLevel);
        }
        public IGH_GooProxy EmitProxy()
        {
            return null;
        }
        public object ScriptVariable()
        {
            return this;
        }
        public override string ToString()
        {
            return this.SatisfactionLevel.ToString();
        }
        /// <summary>
        /// Stores the byte value of the level widened to Int32, the form Read expects.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("SatisfactionLevel", (byte)this.SatisfactionLevel);
            return true;
        }
        /// <summary>
        /// Accepts only values from 0 to 255 that Enum.IsDefined recognises as a level; a missing
        /// entry or any other value returns false and keeps the current level.
        /// </summary>
        public bool Read(GH_IReader reader)
        {
            int value = 0;
            if (!reader.TryGetInt32("SatisfactionLevel", ref value) || value < 0 || value > byte.MaxValue || !Enum.IsDefined(typeof(SatisfactionLevel), (SatisfactionLevel)value))
            {
                return false;
            }
            this._satisfactionLevel = (SatisfactionLevel)value;
            return true;
        }
        private SatisfactionLevel _satisfactionLevel;
    }
}
