// Stand-in for the ONVIF client library's data types (namespace onvif.services), which no registry
// here serves: only the types and members this app uses.
namespace onvif.services
{
    public class Profile
    {
        // Properties, not fields: the profile combo binds DisplayMemberPath="name".
        public string token { get; set; }
        public string name { get; set; }
    }

    public class PTZPreset
    {
        public string token;
        public string name;
    }

    public class PTZSpeed
    {
        public Vector2D panTilt;
        public Vector1D zoom;
    }

    public class Vector2D
    {
        public float x;
        public float y;
    }

    public class Vector1D
    {
        public float x;
    }

    public class FloatRange
    {
        public float min;
        public float max;
    }

    public class Space1DDescription
    {
        public FloatRange xRange;
    }

    public class Space2DDescription
    {
        public FloatRange xRange;
        public FloatRange yRange;
    }

    // The app only declares a field of this type (PtzControl.capabilities) and never fills it.
    public class DeviceServiceCapabilities1
    {
    }

    public class DeviceInfo
    {
        public string manufacturer;
        public string model;
    }
}
