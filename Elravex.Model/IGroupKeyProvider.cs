/*
 * A contract for objects that report their own group key.
 */
using System;

namespace Elravex.Model
{
    public interface IGroupKeyProvider
    {
        String GetGroupKey();
    }
}
