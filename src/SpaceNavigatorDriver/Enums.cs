/*
 * Option sets for the navigation driver: axis, coordinate frame for motion, translation or
 * rotation, and the mode of movement.
 */
namespace SpaceNavigatorDriver
{
    public enum Axis
    {
        X,
        Y,
        Z
    }

    public enum CoordinateSystem
    {
        Camera,
        World,
        Parent,
        Local
    }

    public enum DoF
    {
        Translation,
        Rotation
    }

    public enum OperationMode
    {
        Fly,
        Orbit,
        Telekinesis,
        GrabMove
    }
}
