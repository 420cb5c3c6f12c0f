/*
 * Kinds of macro command; MultiInputConverter acts only on Down and ignores the rest.
 */
namespace MacroInputProcess
{
    // マクロ命令の種類
    public enum MacroCommandType
    {
        None,
        Up,
        Down,
        Wait,
        Text,
        Launch,
    }
}
