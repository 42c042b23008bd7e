/*
 * Declares two render-option enums; each starts at zero, so a default value selects Clamp or
 * Preview.
 */
namespace pelvitor.ospray
{
    using System.ServiceModel;

    public enum ToneMappingOperator
    {
        Clamp = 0,
        Drago03,
        Reinhard05
    }

    public enum QualityStoppingCondition
    {
        Preview = 0,
        Medium,
        High,
        Unlimited
    };
}
