/*
 * Declares the callback signatures for animating a value from a start to an end value, and for
 * easing a value over time.
 */
namespace Northwoods.Go;

public delegate void AnimationFunction(object obj, object startValue, object endValue, EasingFunction easing, double currentTime, int duration, Animation animation);

public delegate double EasingFunction(double currentTime, double startValue, double byValue, int duration);
