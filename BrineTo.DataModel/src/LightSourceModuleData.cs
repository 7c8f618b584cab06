/*
 * Lists the lights that can be switched, each Light pairing a name, index and wavelength with the
 * port and line used to turn it on and off. InitWithDefault builds a three-light list, and
 * GetLightByName finds a light by exact, case-sensitive name.
 */
using System;
using System.Collections.Generic;

namespace BrineTo.DataModel
{
    public class Light
    {
        public string Name { get; set; }
        public int Index { get; set; }

        public int Wavelength { get; set; } // nm

        // Port and Line on NI602 card to control on/off of light
        public int Port { get; set; }

        public int Line { get; set; }
    }

    [Serializable]
    public class LightSourceModuleData : ModuleData
    {
        #region fields

        public List<Light> Lights { get; set; }

        #endregion fields

        #region properties

        #endregion properties

        #region constructors

        public LightSourceModuleData()
        {
            ModuleName = "LightSourceModule";
        }

        public Light GetLightByName(string lightName)
        {
            // A null or empty name returns null before Lights is read. Otherwise the loop never
            // stops early, so with duplicate names the last match is returned, and no match leaves
            // null.
            if (string.IsNullOrEmpty(lightName)) {return null;}
            Light result = null;
            foreach (Light aLight in Lights)
            {
                if (aLight.Name.Equals(lightName))
                {
                    result = aLight;
                }
            }
            return result;
        }

        public override void InitWithDefault()
        {
            // Index follows list order 0, 1, 2, and the names Green, Blue and Yellow are the
            // LightName values that the imaging defaults use.
            Lights = new List<Light>();

            Light green = new Light();
            green.Name = "Green";
            green.Index = 0;
            green.Wavelength = 530;  // nm
            green.Port = 0;
            green.Line = 5;
            Lights.Add(green);

            Light blue = new Light();
            blue.Name = "Blue";
            blue.Index = 1;
            blue.Wavelength = 470;  // nm
            blue.Port = 0;
            blue.Line = 6;
            Lights.Add(blue);

            Light yellow = new Light();
            yellow.Name = "Yellow";
            yellow.Index  = 2;
            yellow.Wavelength = 567;
            yellow.Port = 0;
            yellow.Line = 4;
            Lights.Add(yellow);
        }
    }
    #endregion constructors
}
