namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// The actions that OpenOrDownLoad can ask of a live tool.
    /// </summary>
    enum ExeOperation
    {
        Download,
        Open,
        ReOpen
    }
}
