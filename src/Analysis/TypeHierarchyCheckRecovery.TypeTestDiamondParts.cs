/*
 * Holds one type-test diamond as a read-only value whose equality and hash code compare all seven
 * parts together, including the guard and null arm fields that have no public property here.
 */
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;
using Cpp2IL.Core.Utils;

namespace Cpp2IL.Core.Analysis;

public static partial class TypeHierarchyCheckRecovery
{
    /// <summary>One structural diamond: the instance fact captured before the null guard is the exact receiver the successful hierarchy check casts.</summary>
    private readonly partial struct TypeTestDiamond
    {
        /// <summary>
        /// The init accessors write straight to the backing fields, so each part is set only in an
        /// object initializer and never changes afterwards.
        /// </summary>
        public Block InstanceArm { get => instanceArm; init => instanceArm = value; }
        public Instruction TypeBranch { get => typeBranch; init => typeBranch = value; }
        public Instruction TypeTest { get => typeTest; init => typeTest = value; }
        public LocalVariable Instance { get => instance; init => instance = value; }
        public LocalVariable CastResult { get => castResult; init => castResult = value; }
        /// <summary>
        /// The tuple gives Equals and GetHashCode the same seven parts, keeping the two consistent
        /// for sets and dictionaries.
        /// </summary>
        private (Block, Block, Block, Instruction, Instruction, LocalVariable, LocalVariable) Parts => (guard, nullArm, instanceArm, typeBranch, typeTest, instance, castResult);
        public bool Equals(TypeTestDiamond other) => Parts.Equals(other.Parts);
        public override bool Equals(object? obj) => obj is TypeTestDiamond other && Equals(other);
        public override int GetHashCode() => Parts.GetHashCode();
    }
}
