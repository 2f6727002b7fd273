/*
 * Paging request where omitted arguments give From zero and Size twenty.
 */
namespace Dravonix.Sdk.Search.Models;

public sealed record PageRequest(int From = 0, int Size = 20);
