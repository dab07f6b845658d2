/*
 * Event payload that carries one WebResSite, set by the constructor and still writable through its
 * public property.
 */
using Elravex.Model;


namespace Elravex.LanreLin.ViewModels
{
    public class SeletedValueChangeEventArgs
    {
        public SeletedValueChangeEventArgs(WebResSite seletedWebResSite)
        {
            SeletedWebResSite = seletedWebResSite;
        }

        public WebResSite SeletedWebResSite
        {
            get; set;
        }
    }
}
