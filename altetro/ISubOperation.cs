/*
 * Declares a smaller operation contract with XML writing and cancellable execution, but no
 * rollback or commit.
 */
using System.Threading;
using System.Xml;


namespace altetro
{
    public interface ISubOperation
    {
        void WriteXml(XmlWriter w);
        void Execute(CancellationToken cancellationToken);
    }
}
