/*
 * Keeps one static three-slot string array that any code in this assembly can read or overwrite;
 * each slot is null until set.
 */
namespace elbeRen
{
    using System.Windows.Forms;

    /// <summary>
    /// Being static, the array is created once per process and every caller sees the same instance.
    /// </summary>
    internal static class globals
    {
        //-----------------------------------
        // Globale Variablen
        //-----------------------------------

        public static string[] Logininfo = new string[3];


    }
}
