/*
 * Names the three animated channels: translation, rotation and scale.
 */
namespace Quaririx.Client.Assets;

public enum AnimationPath
{
    Translation,
    Rotation,
    Scale,
}
