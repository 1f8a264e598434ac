/*
 * What a call row shows about the capability of the method it calls. Underivable: the call goes to
 * a raw native address, so no managed method (and nothing of what it may do) can be derived from
 * the metadata; the row itself is the only evidence of the callee.
 */
namespace Cpp2IL.Core.Analysis;

public enum MethodCapabilityEvidence
{
    Underivable,
}
