// Stand-in for the client program's skin configuration types: the server writes their defaults as a skin's config.json.
namespace MaterialDesignSkin.Source
{
    public class MaterialConfig
    {
        public Configuration.RotatorConfig Rotator { get; set; }

        /// <summary>
        /// The skin's own defaults live in the client program; this stand-in keeps what is set.
        /// </summary>
        public void SetDefaults()
        {
        }
    }
}

namespace Configuration
{
    public class RotatorConfig
    {
        public void SetDefaults()
        {
        }
    }
}
