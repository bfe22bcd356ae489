using System.Collections.Generic;

namespace BranoNia
{
    /// <summary>
    /// Placeholders that the Keil template files are filled from; the constructor's argument is
    /// the value of {ProjectName}.
    /// </summary>
    public class d<T> : Dictionary<string, T>
    {
        public d(T projectName)
        {
            this["ProjectName"] = projectName;
        }
    }
}
