/*
 * Holds everything known about one spooled document: its job, its description, its sending options
 * and its recipient's address, each kept in its own nested class.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace ResidentSpooler
{
    public class DocumentData
    {
	    public JobInfo          jobInfo;
	    public DocumentInfo     docInfo;
		public Options			options;
		public Adresse			adresseDestinataire;

        /// <summary>
        /// The mail-merge add-in's FillData sets this and docInfo.DocName to the same letter name.
        /// </summary>
        public string displayName;
        public Dictionary<string, string> uploadInfo;

        /// <summary>
        /// Creates the four nested parts so that callers can set their fields directly; displayName
        /// and uploadInfo stay null until someone assigns them.
        /// </summary>
        public DocumentData()
	    {
		    jobInfo = new JobInfo();
		    docInfo = new DocumentInfo();
			options = new Options();
			adresseDestinataire = new Adresse();
	    }

	    public class JobInfo
	    {
		    public String JobPath;
		    public String ServerName;
		    public DateTime JobDate;
		    public String JobType;
		    public String XmlVersion;
		    public int JobMsn;
            /// <summary>
            /// Each of the three info classes owns a separate, initially empty NameValueCollection,
            /// which can hold several values under one key.
            /// </summary>
            public NameValueCollection additionalInformation;

		    public JobInfo()
		    {
			    JobPath = null;
			    ServerName = null;
			    // The default is the local time at which the object is built, not the time the job
			    // is sent.
			    JobDate = DateTime.Now;
			    JobType = "Création";
			    XmlVersion = "1.5";

                additionalInformation = new NameValueCollection();
		    }
	    }
	
	    public class DocumentInfo
	    {
		    public String IdDoc;
		    public String Modele_Name;
		    public String IdDest;
		    public String IdService;
		    public String DocName;
		    public String DocMsn;
		    public String ComputerName;
		    public String Size;
		    public int NbPages;
		    public String Company;
		    public String Creator;
            public NameValueCollection additionalInformation;

		    public DocumentInfo()
		    {
			    IdDoc = Modele_Name = IdDest = IdService = DocName = DocMsn = ComputerName = Size = Company = Creator = null;
			    // Stays 0 until a page count is filled in.
			    NbPages = 0;

                additionalInformation = new NameValueCollection();
		    }
	    }

	    public class Options
	    {
			public String			Filiere;
			public String			Urgency;
			public String			Workflow;
			public bool				RectoVerso;
			public bool				Color;
			public String			Wrap;
			public String			FDP;
			public bool				Archiving;
			public String			ZipCode;
			public String			CountryCode;
			/// <summary>
			/// Null here means that no date was given.
			/// </summary>
			public DateTime?		LatestDate;
			public DateTime?		ShortestDate;
			public String			Filler1;
			public String			Filler2;
			public String			Filler3;
			public String			Filler4;
			public String			Filler5;
            public NameValueCollection additionalInformation;
			
			public Options()
			{
				Filiere = Urgency = Workflow = Wrap = FDP = ZipCode = CountryCode = Filler1 = Filler2 = Filler3 = Filler4 = Filler5 = null;
				LatestDate = ShortestDate = null;
				Archiving = RectoVerso = false;

				additionalInformation = new NameValueCollection();
			}
	    }

		public class Adresse
		{
			/// <summary>
			/// The address is seven free text lines; the mail-merge add-in passes this object,
			/// together with the lines read in its address box, to
			/// AssignerAdresseDestinataireDepuisLignesAdresse.
			/// </summary>
			public String			ligne1;
			public String			ligne2;
			public String			ligne3;
			public String			ligne4;
			public String			ligne5;
			public String			ligne6;
			public String			ligne7;
		
			public Adresse()
			{
				ligne1 = ligne2 = ligne3 = ligne4 = ligne5 = ligne6 = ligne7 = null;
			}
		}
    }
}
