/*
 * Contract for getting and setting values by property name, with a default on reads.
 */
namespace Elravex.Utils
{
    public interface IAppStateManager
    {
        object GetValue(string PropertyName, object defaultValue);

        void SetValue(string PropertyName, object value);
    }
}
