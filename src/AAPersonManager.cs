/*
 * Loads one person from a SQL Server database and turns the stored XML into a Person through
 * OwtSerializer. GetPerson opens one connection per call and builds the person's fragment with
 * GetPersonString. CreatePersonElement then wraps that fragment in a messages/message envelope and
 * appends one more fragment for each persona listed as an r element under the root p, all fetched
 * over the same connection. GetPersonString prefers the solved tables and otherwise falls back to
 * the plain persona and source tables.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;

using SharedUtility;

namespace RecordLinkingFramework
{
  internal class AAPersonManager : PersonManager, RecordLinkingComponent, IDisposable
  {
    private RecordLinkingOptions options;
    private string connectionInfo;
    private ComponentManager componentManager;

    public AAPersonManager(XmlElement configElement, ComponentManager componentManager)
    {
      this.options = new RecordLinkingOptions(configElement);
      // The option value is used unchanged as the SqlConnection string on every GetPerson call,
      // and it also appears in the log messages.
      connectionInfo = options.GetOption(Options.ConnectionInfo);
      this.componentManager = componentManager;
      Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Info, "AAPersonManager using " + connectionInfo);
    }

    public void GetStatistics(List<ComponentStatistic> statistics)
    {
    }

    public void Dispose()
    {
    }

    public Person GetPerson(ConsolidationTable consolidationTable, SourceRecord source)
    {
      Person person = null;
      try
      {
        // A fresh connection serves each call, and every nested lookup (the person and each
        // persona) shares it. The using block closes it on success and on error.
        using (SqlConnection connection = new SqlConnection(connectionInfo))
        {
          connection.Open();

          string personString = GetPersonString(connection, source);
          XmlElement packageElement = CreatePersonElement(connection, source, personString);

          // The database id passed to the serializer is always SourceRecord.AA_DBID, whatever
          // source.DbId holds.
          person = new OwtSerializer(componentManager).Read(consolidationTable, packageElement, null, SourceRecord.AA_DBID);
        }
      }
      catch (Exception e)
      {
        Monitor.Event(MonitorEvent.Unspecified, ReportingLevel.Error, "Error retrieving person from '" + connectionInfo + "' for " + source.ToString() + "\n" + e.Message);
        // The connection string, the record and the message are logged first, and the exception is
        // then passed on, so the caller still sees the failure.
        throw e;
      }
      return person;
    }

    public FamilyRelation GetFamily(FamilyId familyId)
    {
      // The relation is built from the id alone, without touching the database.
      return new FamilyRelation(familyId);
    }

    private XmlElement CreatePersonElement(SqlConnection connection, SourceRecord source, string personString)
    {
      StringBuilder builder = new StringBuilder();
      // The envelope opened here is closed after the loop. The person fragment comes first, then
      // the persona fragments in the order their r nodes appear.
      builder.Append("<messages><message app='owt' op='walktree' id=''>");
      builder.Append(personString);

      XmlDocument personDoc = new XmlDocument();
      // The person fragment is parsed separately just to find its personas. GetPersonString's
      // wrapper makes p its single root, so /p/r selects r children drawn from either the person
      // XML or the sources.
      personDoc.Load(new StringReader(personString));
      XmlNodeList personaNodes = personDoc.SelectNodes("/p/r");

      foreach (XmlElement personaNode in personaNodes)
      {
        string pidString = XmlUtil.GetAttributeValue(personaNode, "rid");
        // The rid attribute is parsed as Int64 and paired with the person's DbId, so a missing or
        // non-numeric rid throws. Persona fragments are not searched for r nodes themselves, so
        // the expansion goes one level deep only.
        string personaString = GetPersonString(connection, new SourceRecord(Int64.Parse(pidString), source.DbId));
        builder.Append(personaString);
      }
      builder.Append("</message></messages>");

      XmlDocument doc = new XmlDocument();
      doc.Load(new StringReader(builder.ToString()));
      return doc.DocumentElement;
    }

    private string GetPersonString(SqlConnection connection, SourceRecord source)
    {
      string sourcesString = "";

      //Add person and sources.
      bool addSolvedSources2 = true;
      // A SolvedPersonas row takes priority. For example, with no solved row but a Personas row,
      // addSolvedSources2 becomes false and the sources come from Sources followed by Sources2.
      string personString = ReadPersonString(connection, source.Pid, "SolvedPersonas");
      if (personString == null)
      {
        personString = ReadPersonString(connection, source.Pid, "Personas");
        addSolvedSources2 = false;
      }
      // When neither persona table has a row, the else branch still runs, and the result holds
      // only the Sources and Sources2 text.
      if (personString != null && addSolvedSources2)
      {
        sourcesString = GetSourcesString(connection, source.Pid, "SolvedSources2");
      }
      else
      {
        sourcesString = GetSourcesString(connection, source.Pid, "Sources");
        sourcesString += GetSourcesString(connection, source.Pid, "Sources2");
      }

      // A null personString formats as nothing, leaving the sources alone inside p.
      return string.Format("<p pid='{0}'>{1}{2}</p>", source.Pid.ToString(), personString, sourcesString);
    }

    private string ReadPersonString(SqlConnection connection, long pid, string tableName)
    {
      string personString = null;
      using (SqlCommand command = connection.CreateCommand())
      {
        // tableName is always one of the fixed names passed by GetPersonString. Only pid goes
        // through as a parameter.
        command.CommandText = "SELECT xml FROM " + tableName + " WHERE pid = @pid";
        command.Parameters.AddWithValue("@pid", pid);
        using (SqlDataReader reader = command.ExecuteReader())
        {
          // Only the first matching row is read. No row leaves the result null, which is what
          // triggers GetPersonString's fallback.
          if (reader.Read())
          {
            string text = Encoding.UTF8.GetString((byte[])reader["xml"]);
            // Everything up to and including the first "</p>" is dropped. For example, "<p>x</p><r
            // rid='5'/>" yields "<r rid='5'/>". Text without "</p>" throws.
            int index = text.IndexOf("</p>");
            if (index == -1)
            {
              throw new Exception(ProjectStrings.UnableToFindPersonEndPosition);
            }
            else
            {
              personString = text.Substring(index + 4);
            }
          }
        }
      }
      return personString;
    }

    private string GetSourcesString(SqlConnection connection, long pid, string tableName)
    {
      string sources = "";
      using (SqlCommand command = connection.CreateCommand())
      {
        command.CommandText = "SELECT xml FROM " + tableName + " WHERE pid = @pid";
        command.Parameters.AddWithValue("@pid", pid);
        using (SqlDataReader reader = command.ExecuteReader())
        {
          // The xml bytes of every matching row are decoded as UTF-8 and concatenated in reader
          // order. No rows gives an empty string.
          while (reader.Read())
          {
            sources += Encoding.UTF8.GetString((byte[])reader["xml"]);
          }
        }
      }
      return sources;
    }

    static class Options
    {
      public const string ConnectionInfo = "connectionInfo";
    }
  }
}
