using Iced.Intel;

namespace Cpp2IL.Core.Analysis;

internal static partial class StructReceiverZeroStoreProjection
{
    /// <summary>Whether a native row is a plain <c>mov</c> of exactly <paramref name="width"/> bytes into memory, with no prefix.</summary>
    private static bool IsPlainMemoryStore(Iced.Intel.Instruction store, int width)
        => !store.IsInvalid && !store.HasLockPrefix && !store.HasRepPrefix && !store.HasRepnePrefix && store.SegmentPrefix == Register.None
           && store.Mnemonic is Mnemonic.Mov or Mnemonic.Movups or Mnemonic.Movaps or Mnemonic.Movdqu or Mnemonic.Movdqa or Mnemonic.Movq or Mnemonic.Movsd or Mnemonic.Movss
           && store.Op0Kind == OpKind.Memory && store.MemorySize.GetSize() == width;
}
