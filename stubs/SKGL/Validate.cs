// Stand-in for the SKGL licence-key library, which no registry serves: only the members this app
// calls. It refuses every key, so the app stays in its Free edition.
namespace SKGL
{
    public class SerialKeyConfiguration
    {
    }

    public class Validate
    {
        public Validate(SerialKeyConfiguration configuration)
        {
        }

        public string secretPhase { get; set; }

        public string Key { get; set; }

        public bool IsValid => false;

        public bool IsExpired => true;
    }
}
