using System;

namespace altetro
{
    /// <summary>
    /// The AIS database the user chose; null for all of them.
    /// </summary>
    public interface IUserChoice
    {
        Guid? DbId { get; }
    }
}
