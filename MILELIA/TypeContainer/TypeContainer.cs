/*
 * Delegate types for text setters, string transforms and parameterless callbacks.
 */
namespace MILELIA.TypeContainer
{
    public delegate void SetWindowText(string text);
    public delegate string StringReplacer(string str);
    public delegate void VoidFun();
}
