/*
 * An empty class holding only a public parameterless constructor and no state.
 */
using Microsoft.Maui.ApplicationModel.Communication;
using System.IO.Ports;
using System.Timers;

namespace BellaNiaTel
{
    public class GenConv
    {
        public GenConv() { }


    }
}
