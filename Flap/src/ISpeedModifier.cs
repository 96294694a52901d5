/*
 * Declares a contract that scales scroll speed and acts on a Background.
 */
namespace Flap
{
   interface ISpeedModifier
    {
        float ScrollSpeedModifier();
        void modifying(Background background);
    }
}
