namespace WPFMediaKit.Effects
{
    using System;

    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Effects;

    public class DeeperColorEffect : ShaderEffect
    {

        #region Constructors
        public DeeperColorEffect()
        {
            // The pack URI names this assembly by its short name, so the compiled shader has to be
            // embedded in this same assembly as a resource at Effects/DeeperColor.ps.
            Uri u = new Uri("pack://application:,,,/" + AssemblyShortName + ";component/Effects/DeeperColor.ps");
            PixelShader = new PixelShader() { UriSource = u };

            // Update each DependencyProperty that's registered with a shader register.  This
            // is needed to ensure the shader gets sent the proper default value.
            UpdateShaderValue(InputProperty);
        }
        #endregion

        #region Fields
        static string m_assemblyShortName;
        #endregion
        /// <summary>
        /// Whether the compiled shader Effects/DeeperColor.ps was embedded at build time; it is art
        /// that is not in the repository, and without it the effect cannot be constructed.
        /// </summary>
#if DEEPER_COLOR_SHADER
        public static bool IsShaderAvailable => true;
#else
        public static bool IsShaderAvailable => false;
#endif
        #region Properties
        private static string AssemblyShortName
        {
            get
            {
                if (m_assemblyShortName == null)
                {
                    // An assembly's display name starts with the simple name and follows it with
                    // comma-separated details, so the text before the first comma is the simple
                    // name. It is cached after the first call.
                    m_assemblyShortName = typeof(DeeperColorEffect).Assembly.ToString().Split(',')[0];
                }
                return m_assemblyShortName;
            }
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Gets or sets the Input property.
        /// </summary>
        public System.Windows.Media.Brush Input
        {
            get { return (System.Windows.Media.Brush)GetValue(InputProperty); }
            set { 
                SetValue(InputProperty, value); }
        }


        // Using a DependencyProperty as the backing store for the Input property.  This enables animation, styling, binding, etc...
        public static DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(DeeperColorEffect), 0);


        #endregion
    }
}
