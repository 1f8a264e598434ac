// Stand-in for AssetRipper.Primitives (outside package not used here): the Unity version a game was
// built with. Callers compare Major and Minor (2022.3, 6000.x).

namespace AssetRipper.Primitives;

public readonly struct UnityVersion(ushort major, ushort minor = 0, ushort build = 0) : IEquatable<UnityVersion>, IComparable<UnityVersion>
{
    public ushort Major { get; } = major;

    public ushort Minor { get; } = minor;

    public ushort Build { get; } = build;

    public bool Equals(UnityVersion other) => Major == other.Major && Minor == other.Minor && Build == other.Build;

    public override bool Equals(object? obj) => obj is UnityVersion other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Build);

    public int CompareTo(UnityVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major) : Minor != other.Minor ? Minor.CompareTo(other.Minor) : Build.CompareTo(other.Build);

    public static bool operator ==(UnityVersion left, UnityVersion right) => left.Equals(right);

    public static bool operator !=(UnityVersion left, UnityVersion right) => !left.Equals(right);

    /// <summary>
    /// This stub prints only major.minor.build. AssetRipper's own version also carries a release
    /// type and number, such as the f1 in 2022.3.5f1.
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Build}";
}
