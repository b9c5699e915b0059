/*
 * Drives OldBaseX against a live BaseX server and checks login, query formatting, updates, counts
 * and error handling. Each test that needs data first calls OpenTestDatabase, which logs in,
 * creates a database under its own name and opens it. The queries that follow then run inside that
 * database.
 */
using System;
using System.Net.Sockets;
using PeTitan.DataBase;
using Xunit;

namespace PeTitan.DataBase.Tests
{
    /// <summary>
    /// Runs against the BaseX server on localhost:1984 that .ci/run sets up, with the query
    /// strings that RecoverMethod sends, on a database of the tests' own so that AT3DB is left
    /// alone.
    /// </summary>
    public class OldBaseXTests
    {
        /// <summary>
        /// OldBaseX keeps its session open, so each test takes a database of its own name.
        /// </summary>
        private static OldBaseX OpenTestDatabase(String name)
        {
            OldBaseX bdb = new OldBaseX("localhost", 1984, "sysdba", "DB_PASSWORD_PLACEHOLDER");
            // The new database starts with a single ROOT element, so every query path in these
            // tests begins at ROOT.
            bdb.Command("create db " + name + " <ROOT/>");
            bdb.Command("open " + name);
            return bdb;
        }

        [Fact]
        public void RecoverQueriesCountInsertFindMaxAndMarkBackedUp()
        {
            OldBaseX bdb = OpenTestDatabase("RecoverAT3DBTests");
            Assert.Equal(0, bdb.QueryResultCount("ROOT/MUNKALAP"));

            // String.Format fills {0} with "1", so the query text holds no literal braces.
            bdb.Query("insert node <MUNKALAP AZONOSITO=\"{0}\"></MUNKALAP> into ROOT", 1.ToString());
            // The Hungarian accented text checks that UTF-8 survives Send on the way in and
            // Receive on the way out.
            bdb.Query("insert node {0} into ROOT", "<MUNKALAP AZONOSITO=\"3\"><NEV>Öt munkalap ő</NEV></MUNKALAP>");
            Assert.Equal(2, bdb.QueryResultCount("ROOT/MUNKALAP"));
            // No MUNKALAP has AZONOSITO 2, so Query returns zero items; for 3 it returns exactly
            // one.
            Assert.Equal(0, bdb.QueryResultCount("ROOT/MUNKALAP[@AZONOSITO = {0}]/@AZONOSITO", 2));
            Assert.Equal(1, bdb.QueryResultCount("ROOT/MUNKALAP[@AZONOSITO = {0}]/@AZONOSITO", 3));
            // max comes back as one item, the string "3", which Convert turns into a number.
            Assert.Equal(3, Convert.ToInt32(bdb.QueryToStr(@"max(ROOT/MUNKALAP/@AZONOSITO)")[0]));
            Assert.Equal(new[] { "Öt munkalap ő" }, bdb.QueryToStr("ROOT/MUNKALAP/NEV/string()"));

            // Clears any earlier BACKEDUP so that the following insert adds exactly one.
            bdb.Query(@"delete node ROOT/@BACKEDUP");
            bdb.Query(@"insert node (attribute {'BACKEDUP'} {'OK'}) into ROOT");
            Assert.Equal(new[] { "OK" }, bdb.QueryToStr("ROOT/@BACKEDUP/string()"));
            bdb.Query(@"delete node ROOT/@BACKEDUP");
            Assert.Equal(0, bdb.QueryResultCount("ROOT/@BACKEDUP"));

            bdb.Query(@"delete node ROOT/MUNKALAP");
            Assert.Equal(0, bdb.QueryResultCount("ROOT/MUNKALAP"));
        }

        [Fact]
        public void ConnectFailsOnWrongPasswordOrNoServer()
        {
            // On a wrong password the server answers with a non-zero byte, and the constructor
            // throws a message that holds the user name.
            Exception refused = Assert.ThrowsAny<Exception>(() => new OldBaseX("localhost", 1984, "sysdba", "wrong"));
            Assert.Contains("sysdba", refused.Message);
            // Nothing listens on port 1, so TcpClient throws before any protocol step.
            Assert.ThrowsAny<SocketException>(() => new OldBaseX("localhost", 1, "sysdba", "DB_PASSWORD_PLACEHOLDER"));
        }

        [Fact]
        public void FailingCommandOrQueryThrowsWithServerMessageAndSessionGoesOn()
        {
            OldBaseX bdb = OpenTestDatabase("RecoverAT3DBErrorTests");
            // The malformed query fails at the status check after Send(0), and the server's
            // message quotes the bracket.
            Exception query = Assert.ThrowsAny<Exception>(() => bdb.Query("ROOT/MUNKALAP["));
            Assert.Contains("[", query.Message);
            // The session still answers after the failed query.
            Assert.Equal(0, bdb.QueryResultCount("ROOT/MUNKALAP"));
            Exception command = Assert.ThrowsAny<Exception>(() => bdb.Command("open NoSuchAT3DB"));
            Assert.Contains("NoSuchAT3DB", command.Message);
            // A successful open returns an empty result string.
            Assert.Equal("", bdb.Command("open RecoverAT3DBErrorTests"));
        }
    }
}
