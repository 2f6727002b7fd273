/*
 * Node holding a field name, a float vector and an integer K.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record KnnQueryNode(string Field, IReadOnlyList<float> Vector, int K) : QueryNode;
