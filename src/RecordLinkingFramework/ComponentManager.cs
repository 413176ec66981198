using System;
using System.IO;
using System.Xml;
using System.Reflection;
using SharedUtility;
using FTM.Shared.GlobalCachingProvider;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Part of the factory pattern, ComponentManager puts together the record linkers components; that is, it
	/// loads objects of the appropriate classes (specified in the XML config file):
	/// RecordLinker
	/// ComparisonEngine
	/// PartitionManager
	/// Cleaner
	/// PersonManager
	/// Normalizer
	/// GravityConnector
	/// 
	/// Once loaded, the user can access these components through the properties.
	/// 
	/// About the XML config file
	/// To any class-specific option, you can optionally supply an environment attribute.  If you do so, the option will
	/// only be read when the environment parameter of the constructor is the same as that of the environment attribute.
	/// 
	/// For example, in the following option: <option name="foo" value="bar" environment="staging" />
	/// The option would only be read if we were in the staging environments
	/// </summary>
	public class ComponentManager : IDisposable
	{
		/// <summary>
		/// The default configuration string if you do not specify a config file.
		/// </summary>
		private static string DefaultConfigString = "<config>"
			+ "<recordLinker class='RecordLinker'>"
			+ " <option name='partitionScoreThreshold' value='900' />"
			+ " <option name='comparisonScoreThreshold' value='900' />"
			+ " <option name='maxPartitionSize' value='20' />"
			+ "</recordLinker>"
			+ "<personManager class='OwtPersonManager'>"
			+ " <option name='owtDocStore' value='http://203.0.113.20/texec/tree.x' environment='staging' />"
			+ "</personManager>"
			+ "<partitionManager class='GravityPartitionManager'>"
			+ "</partitionManager>"
			+ "<gravityConnector class='SimpleGravityConnector' >"
			+ " <option name='collator' value='203.0.113.188' environment='staging' />"
			+ " <option name='documentStore' value='203.0.113.100' environment='staging' />"
			+ "</gravityConnector>"
			+ "<comparisonEngine class='SimpleComparisonEngine' >"
			+ "</comparisonEngine>"
			+ "<cleaner class='SimpleCleaner' >"
			+ "</cleaner>"
			+ "<normalizer class='AugmentationNormalizer' >"
			+ " <option name='tableDirectory' value='Augmentation' />"
			+ "</normalizer>"
			+ "</config>";

		/// <summary>
		/// The default value for an environment unspecified.
		/// </summary>
		private const string DefaultEnvironment = "live";

		// The Record Linker components.  
		private RecordLinker recordLinker;
		private PersonManager personManager;
		private ComparisonEngine comparisonEngine;
		private PartitionManager partitionManager;
		private Cleaner cleaner;
		private Normalizer normalizer;
		private GravityConnector gravityConnector;

		/// <summary>
		/// Static, so every ComponentManager shares this one slot: each constructor overwrites it,
		/// and Dispose on any instance disposes it and clears it for all of them.
		/// </summary>
		internal static ICachingProvider _cachingProvider = null;

		/// <summary>
		/// Initializes an Instance of the components
		/// </summary>
		public ComponentManager()
			: this(new StringReader(DefaultConfigString))
		{
			// Runs after the delegated constructor has already loaded every component.
			Monitor.Event(MonitorEvent.Unspecified, SharedUtility.ReportingLevel.Info, ProjectStrings.ComponentManagerUsingDefaultConfiguration);
		}

		/// <summary>
		/// Initializes an Instance of the components
		/// </summary>
		public ComponentManager(TextReader reader)
			: this(reader, null, null)
		{

		}
		/// <summary>
		/// Initializes an Instance of the components
		/// </summary>
		public ComponentManager(ICachingProvider cachingProvider, TextReader reader)
			: this(reader, null, cachingProvider)
		{

		}

		/// <summary>
		/// Initializes an Instance of the components
		/// </summary>
		public ComponentManager(TextReader reader, string environment)
			: this(reader, environment, null)
		{

		}

		/// <summary>
		/// Initializes an Instance of the components
		/// </summary>
		public ComponentManager(TextReader reader, string environment, ICachingProvider cachingProvider)
		{
			// Default environment isn't there
			if (environment == null)
			{
				// With no environment given, only environment-tagged nodes marked "live" survive
				// the filter below.
				environment = DefaultEnvironment;
			}

			// Set up the caching side of things
			_cachingProvider = cachingProvider;


			XmlDocument doc = new XmlDocument();
			// Malformed XML throws here, before any component is created.
			doc.Load(reader);
			XmlElement root = doc.DocumentElement;

			// Remove any options that shouldn't be loaded for the current environment.
			XmlNodeList environmentNodes = root.SelectNodes("//node()[@environment]");

			// Any element carrying an environment attribute is dropped when its value differs, not
			// only option elements. The comparison is ordinal and case-sensitive. If a whole
			// component element is dropped this way, its SelectSingleNode returns null and that
			// component stays null.
			foreach (XmlNode node in environmentNodes)
			{
				if (node.Attributes["environment"].Value != environment)
				{
					node.ParentNode.RemoveChild(node);
				}
			}

			// Load all the individual components
			recordLinker = (RecordLinker)LoadComponent((XmlElement)root.SelectSingleNode("./recordLinker"), this);
			// Components load in this order, and each one receives this manager while it is still
			// being built. A component's constructor can therefore see only the components loaded
			// before it; the later properties are still null.
			personManager = (PersonManager)LoadComponent((XmlElement)root.SelectSingleNode("./personManager"), this);
			comparisonEngine = (ComparisonEngine)LoadComponent((XmlElement)root.SelectSingleNode("./comparisonEngine"), this);
			partitionManager = (PartitionManager)LoadComponent((XmlElement)root.SelectSingleNode("./partitionManager"), this);
			cleaner = (Cleaner)LoadComponent((XmlElement)root.SelectSingleNode("./cleaner"), this);
			normalizer = (Normalizer)LoadComponent((XmlElement)root.SelectSingleNode("./normalizer"), this);
			gravityConnector = (GravityConnector)LoadComponent((XmlElement)root.SelectSingleNode("./gravityConnector"), this);
		}

		/// <summary>
		/// Disposes the ComponentManager
		/// </summary>
		public void Dispose()
		{
			// Dispose all components

			if (recordLinker != null) recordLinker.Dispose();
			// Null checks cover components whose sections were absent or filtered out of the
			// config.
			if (personManager != null) personManager.Dispose();
			if (comparisonEngine != null) comparisonEngine.Dispose();
			if (partitionManager != null) partitionManager.Dispose();
			if (cleaner != null) cleaner.Dispose();
			if (normalizer != null) normalizer.Dispose();
			if (gravityConnector != null) gravityConnector.Dispose();

			// The provider must implement IDisposable, or this cast throws InvalidCastException.
			if (_cachingProvider != null)
			{
				((IDisposable)_cachingProvider).Dispose();
			}
			// Cleared even if it was already null, so later managers start without a provider
			// until one is passed in.
			_cachingProvider = null;
		}

		/// <summary>
		/// Returns the RecordLinker component
		/// </summary>
		public RecordLinker RecordLinker
		{
			get
			{
				return recordLinker;
			}
		}

		/// <summary>
		/// Returns the PersonManager component
		/// </summary>
		public PersonManager PersonManager
		{
			get
			{
				return personManager;
			}
		}

		/// <summary>
		/// Returns the ComparisonEngine component
		/// </summary>
		public ComparisonEngine ComparisonEngine
		{
			get
			{
				return comparisonEngine;
			}
		}

		/// <summary>
		/// Returns the partitionManager component
		/// </summary>
		public PartitionManager PartitionManager
		{
			get
			{
				return partitionManager;
			}
		}

		/// <summary>
		/// Returns the Cleaner component
		/// </summary>
		public Cleaner Cleaner
		{
			get
			{
				return cleaner;
			}
		}

		/// <summary>
		/// Returns the Normalizer component
		/// </summary>
		public Normalizer Normalizer
		{
			get
			{
				return normalizer;
			}
		}

		/// <summary>
		/// Returns the GravityConnector component
		/// </summary>
		public GravityConnector GravityConnector
		{
			get
			{
				return gravityConnector;
			}
		}

		/// <summary>
		/// Loads a component object
		/// </summary>
		/// <param name="configElement">the XML configuration element</param>
		/// <param name="componentManager">Reference to this instance</param>
		public static object LoadComponent(XmlElement configElement, ComponentManager componentManager)
		{
			// A null element yields a null component, so a section left out of the config leaves
			// that property null.
			object component = null;

			if (configElement != null)
			{
				string componentClass = XmlUtil.GetAttributeValue(configElement, "class");

				// A class name without a dot is taken from this namespace, e.g. "SimpleCleaner"
				// becomes "RecordLinkingFramework.SimpleCleaner". Type.GetType with a name that is
				// not assembly-qualified looks only in the calling assembly and the core library.
				if (componentClass.IndexOf('.') == -1)
				{
					componentClass = "RecordLinkingFramework." + componentClass;
				}

				Type componentType = Type.GetType(componentClass);

				if (componentType == null)
				{
					throw new Exception(ProjectStrings.AttemptToLoadAnUnknownClass + componentClass);
				}

				ConstructorInfo constructor = null;
				// The class must declare a public constructor taking (XmlElement,
				// ComponentManager). Otherwise constructor is null and the next line throws.
				constructor = componentType.GetConstructor(new Type[] { typeof(XmlElement), typeof(ComponentManager) });
				// An exception thrown inside the component constructor arrives wrapped in a
				// TargetInvocationException.
				component = constructor.Invoke(new object[] { configElement, componentManager });
			}

			return component;
		}

	}

}
