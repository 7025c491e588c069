// Stand-in for LethalConfig's item options: restart flag and the callback that says whether (and why not) an item can be edited.
using System;

namespace LethalConfig.ConfigItems.Options
{
    public abstract class BaseOptions
    {
        public bool RequiresRestart { get; set; } = true;
        public Func<CanModifyResult> CanModifyCallback { get; set; }
    }

    public class BoolCheckBoxOptions : BaseOptions { }
    public class IntSliderOptions : BaseOptions { }
    public class FloatSliderOptions : BaseOptions { }
    public class EnumDropDownOptions : BaseOptions { }

    public readonly struct CanModifyResult
    {
        public CanModifyResult(bool result, string reason)
        {
            Result = result;
            Reason = reason;
        }

        public bool Result { get; }
        public string Reason { get; }

        public static implicit operator CanModifyResult((bool result, string reason) value) => new CanModifyResult(value.result, value.reason);
    }
}
