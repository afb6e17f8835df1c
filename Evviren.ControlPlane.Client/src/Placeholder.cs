/*
 * Declares an empty public class with no members or behavior.
 */
namespace Evviren.ControlPlane.Client;

public class Placeholder
{
}
