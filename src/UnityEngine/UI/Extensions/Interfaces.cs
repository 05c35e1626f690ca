/*
 * Contracts for UI extension components: IBoxSelectable exposes selection state and a transform,
 * IScrollSnap changes and reports pages, and ITweenValue is advanced by a completion percentage
 * and reports duration, time-scale use, target validity and finish.
 */
namespace UnityEngine.UI.Extensions
{
    public interface IBoxSelectable
    {
        bool selected { get; set; }

        bool preSelected { get; set; }

        Transform transform { get; }
    }

    internal interface IScrollSnap
    {
        void ChangePage(int page);
        void SetLerp(bool value);
        int CurrentPage();
        void StartScreenChange();
    }
}

namespace UnityEngine.UI.Extensions.Tweens
{
    internal interface ITweenValue
    {
        void TweenValue(float floatPercentage);
        bool ignoreTimeScale { get; }
        float duration { get; }
        bool ValidTarget();
        void Finished();
    }
}
