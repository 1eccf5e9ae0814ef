/*
 * Defines five line kinds, Label to undefined, numbered 0 to 4.
 */
namespace llcasm
{
    public enum LineType : int
    {
        Label = 0,
        Directive = 1,
        Instruction = 2,
        remark = 3,
        undefined = 4
    }
}
