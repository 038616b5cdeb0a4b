namespace DroidJoyServer.Connection.Wrapper
{
    /// <summary>
    /// Lets each transport close its own connection behind one call, reporting failure as false.
    /// </summary>
    public interface IConnectionWrapper
    {
        /// <summary>
        /// Closes the specified connection
        /// </summary>
        /// <returns>A boolean representing the successfulness of the operation.</returns>
        bool Close();
    }
}
