/*
 * Names three message tones, Warn, Good and Info, numbered 0 to 2.
 */
namespace LorlaRia.Ui
{
    public enum LHTone
    {
        Warn = 0,
        Good = 1,
        Info = 2,
    }
}
