/*
 * The sort direction: ascending or descending.
 */
namespace Elravex.Model
{
    public enum OrderSequence
    {
        Ascending,
        Descending
    }
}
