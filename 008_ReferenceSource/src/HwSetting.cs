/*
 * A hardware setting command made of target strings, a type, an act and an untyped val. The
 * parameterless constructor fills non-null defaults, and the three-argument constructor leaves tgt
 * empty.
 */
namespace ReferenceSource;

public class HwSetting
{
    public HwSetting()
    {
        tgt = [];
        type = string.Empty;
        act = string.Empty;
        val = new object();
    }

    public HwSetting(
        string[] target,
        string type,
        string act,
        object val)
    {
        this.tgt = target;
        this.type = type;
        this.act = act;
        this.val = val;
    }

    public HwSetting(
        string type,
        string act,
        object val)
    {
        this.tgt = [];
        this.type = type;
        this.act = act;
        this.val = val;
    }

    public string[] tgt { get; set; }

    public string type { get; set; }

    public string act { get; set; }

    public object val { get; set; }
}
