/*
 * Declares an operation contract with XML writing, cancellable initialization and execution, and
 * rollback and commit.
 */
using System.Threading;
using System.Xml;


namespace altetro
{
    public interface IOperation
    {
        void WriteXml(XmlWriter w);
        void Init(CancellationToken cancellationToken);
        void Execute(CancellationToken cancellationToken);
        void Rollback();
        void Commit();
    }
}
