namespace Crm.Helper
{
    /// <summary>
    /// The kind of call that CRMHelper.CallCRMMethod makes with the object it is given.
    /// </summary>
    public enum TypeOfCRMRequest
    {
        Create,
        Update,
        Execute
    }
}
