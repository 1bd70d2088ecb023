/*
 * Checks CertManager against the certificate store using the test certificate: reading a local
 * file's subject and date, then adding, finding, date-comparing and deleting by name. The store is
 * shared, so the added certificate is deleted in a finally block, and a second delete must then
 * fail with the not-found message.
 */
using System;
using Xunit;

namespace CertAgent.Tests
{
    public class CertManagerTests
    {
        [Fact]
        public void GetCrtInfo_LocalFileReadsSubjectAndEffectiveDate()
        {
            CertManager certs = new CertManager();
            string strSubject = "", strDate = "", strMsg = "";

            Assert.True(certs.GetCrtInfo_LocalFile(TestEnv.CertFile, ref strSubject, ref strDate, ref strMsg));
            Assert.Equal("CN=" + TestEnv.CertName, strSubject);
            // The date comes back as text, and parsing it must give CertMadeDate, the notBefore in
            // local time.
            Assert.Equal(TestEnv.CertMadeDate, DateTime.Parse(strDate));

            // A missing file returns false and resets the ref outputs to empty, even though they
            // still held values from the call above.
            Assert.False(certs.GetCrtInfo_LocalFile(TestEnv.CertFile + ".missing", ref strSubject, ref strDate, ref strMsg));
            Assert.Equal("", strSubject);
            Assert.Equal("", strDate);
        }

        [Fact]
        public void RootStoreAddFindUpdateCheckAndDelete()
        {
            CertManager certs = new CertManager();
            string strMsg = "";
            DateTime dtLocal = DateTime.MinValue;

            // Before the add, no such certificate is installed, so an update is reported as
            // needed.
            Assert.True(certs.GetCertUpdateCheck(TestEnv.CertName, TestEnv.CertMadeDate));
            Assert.True(certs.AddCrt_LocalFile(TestEnv.CertFile, ref strMsg));
            try
            {
                Assert.True(certs.FindCrt(TestEnv.CertName, ref dtLocal));
                Assert.Equal(TestEnv.CertMadeDate, dtLocal);
                // The same date means no update is needed, and a server date one day later means
                // one is.
                Assert.False(certs.GetCertUpdateCheck(TestEnv.CertName, TestEnv.CertMadeDate));
                Assert.True(certs.GetCertUpdateCheck(TestEnv.CertName, TestEnv.CertMadeDate.AddDays(1)));

                // another server's name that is part of this one's finds and deletes nothing
                Assert.False(certs.FindCrt("test.example", ref dtLocal));
                Assert.False(certs.DeletCrt("test.example", ref strMsg));
                Assert.True(certs.FindCrt(TestEnv.CertName));
            }
            finally
            {
                Assert.True(certs.DeletCrt(TestEnv.CertName, ref strMsg));
            }
            Assert.False(certs.FindCrt(TestEnv.CertName));
            Assert.False(certs.DeletCrt(TestEnv.CertName, ref strMsg));
            Assert.Equal("삭제할 인증서가 존재하지 않습니다", strMsg);
        }
    }
}
