/*
 * Exposes a static Swap over two PointerSwapper pointers, passing both to
 * Module1.AssignReadyToBeHeld.
 */
namespace NativeInterop
{
    internal unsafe struct PointerSwapper
    {
        [System.Runtime.CompilerServices.SpecialName]
        public static void Swap(PointerSwapper* left, PointerSwapper* right)
        {
            Module1.AssignReadyToBeHeld(left, right);
        }
    }
}
