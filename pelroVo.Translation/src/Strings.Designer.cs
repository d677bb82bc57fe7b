namespace pelroVo.Translation {
    using System;
    using System.CodeDom.Compiler;
    using System.Reflection;
    
    
    /// <summary>
    ///   Une classe de ressource fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou regénérez votre projet VS.
    [GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("pelroVo.Translation.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Activer les logs.
        /// </summary>
        public static string ACTIVATE_LOGS {
            get {
                return ResourceManager.GetString("ACTIVATE_LOGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La liste ci-dessous récapitule les versions que vous avez sélectionnées pour l’envoi en traitement.
        /// </summary>
        public static string ALL_SELECTED_VERSIONS {
            get {
                return ResourceManager.GetString("ALL_SELECTED_VERSIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez sélectionner au moins un enregistrement.
        /// </summary>
        public static string ANY_RECORD_SELECTED {
            get {
                return ResourceManager.GetString("ANY_RECORD_SELECTED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Télécharger le fichier.
        /// </summary>
        public static string BTN_DOWNLOAD_FILE {
            get {
                return ResourceManager.GetString("BTN_DOWNLOAD_FILE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Lancer le fichier téléchargé.
        /// </summary>
        public static string BTN_LAUNCH_DOWNLOADED_FILE {
            get {
                return ResourceManager.GetString("BTN_LAUNCH_DOWNLOADED_FILE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Lancer le fichier local.
        /// </summary>
        public static string BTN_LAUNCH_LOCAL_FILE {
            get {
                return ResourceManager.GetString("BTN_LAUNCH_LOCAL_FILE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Contourner le proxy.
        /// </summary>
        public static string BYPASS_PROXY {
            get {
                return ResourceManager.GetString("BYPASS_PROXY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Annuler.
        /// </summary>
        public static string CANCEL {
            get {
                return ResourceManager.GetString("CANCEL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Annulé.
        /// </summary>
        public static string CANCELED {
            get {
                return ResourceManager.GetString("CANCELED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Choisir un événement.
        /// </summary>
        public static string CHOOSE_EVENT {
            get {
                return ResourceManager.GetString("CHOOSE_EVENT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Date.
        /// </summary>
        public static string COL_PRES_DATE_TITLE {
            get {
                return ResourceManager.GetString("COL_PRES_DATE_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Présentation.
        /// </summary>
        public static string COL_PRES_PRESENTATION_TITLE {
            get {
                return ResourceManager.GetString("COL_PRES_PRESENTATION_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Intervenants.
        /// </summary>
        public static string COL_PRES_SPEAKER_TITLE {
            get {
                return ResourceManager.GetString("COL_PRES_SPEAKER_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Statut.
        /// </summary>
        public static string COL_PRES_STATUS_TITLE {
            get {
                return ResourceManager.GetString("COL_PRES_STATUS_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Durée.
        /// </summary>
        public static string COL_PRES_TIME_TITLE {
            get {
                return ResourceManager.GetString("COL_PRES_TIME_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Upload.
        /// </summary>
        public static string COL_PRES_UPLOAD_DATE_TITLE {
            get {
                return ResourceManager.GetString("COL_PRES_UPLOAD_DATE_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Poids.
        /// </summary>
        public static string COL_PRES_UPLOAD_SIZE_TITLE {
            get {
                return ResourceManager.GetString("COL_PRES_UPLOAD_SIZE_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Date.
        /// </summary>
        public static string COL_UPL_DATE_TITLE {
            get {
                return ResourceManager.GetString("COL_UPL_DATE_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Présentation.
        /// </summary>
        public static string COL_UPL_PRESENTATION_TITLE {
            get {
                return ResourceManager.GetString("COL_UPL_PRESENTATION_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Intervenants.
        /// </summary>
        public static string COL_UPL_SPEAKER_TITLE {
            get {
                return ResourceManager.GetString("COL_UPL_SPEAKER_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à  Étape.
        /// </summary>
        public static string COL_UPL_STEP_TITLE {
            get {
                return ResourceManager.GetString("COL_UPL_STEP_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Durée.
        /// </summary>
        public static string COL_UPL_TIME_TITLE {
            get {
                return ResourceManager.GetString("COL_UPL_TIME_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Uploadé.
        /// </summary>
        public static string COL_UPL_UPLOAD_TITLE {
            get {
                return ResourceManager.GetString("COL_UPL_UPLOAD_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Versions.
        /// </summary>
        public static string COL_UPL_VERSIONS_TITLE {
            get {
                return ResourceManager.GetString("COL_UPL_VERSIONS_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Voulez-vous vraiment fermer la fenêtre ?
        ///En cours d’enregistrement, vous arrêterez également l’enregistrement en cours.
        ///.
        /// </summary>
        public static string CONFIRM_APP_CLOSE {
            get {
                return ResourceManager.GetString("CONFIRM_APP_CLOSE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Confirmation.
        /// </summary>
        public static string CONFIRMATION {
            get {
                return ResourceManager.GetString("CONFIRMATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Erreur de connexion, veuillez vérifier votre connexion Internet..
        /// </summary>
        public static string CONNECTION_ERROR_CHECK_INTERNET_CONNECTION {
            get {
                return ResourceManager.GetString("CONNECTION_ERROR_CHECK_INTERNET_CONNECTION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à En cours .
        /// </summary>
        public static string CURRENT_PRESENTATION {
            get {
                return ResourceManager.GetString("CURRENT_PRESENTATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Effacer les fichiers de logs.
        /// </summary>
        public static string DELETE_LOGS {
            get {
                return ResourceManager.GetString("DELETE_LOGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Télécharger les nouveaux fichiers.
        /// </summary>
        public static string DOWNLOAD_NEW_PPT_FILES {
            get {
                return ResourceManager.GetString("DOWNLOAD_NEW_PPT_FILES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Téléchargé le {0}.
        /// </summary>
        public static string DOWNLOADED_AT {
            get {
                return ResourceManager.GetString("DOWNLOADED_AT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Email gestionnaire.
        /// </summary>
        public static string EMAIL_MANAGER {
            get {
                return ResourceManager.GetString("EMAIL_MANAGER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez vous assurer que tous les champs obligatoires sont bien renseignés..
        /// </summary>
        public static string ENSURE_ALL_INPUTS_FILLED {
            get {
                return ResourceManager.GetString("ENSURE_ALL_INPUTS_FILLED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Une erreur est survenue.
        /// </summary>
        public static string ERROR {
            get {
                return ResourceManager.GetString("ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez réessayer une autre fois.
        /// </summary>
        public static string ERROR_RETRY {
            get {
                return ResourceManager.GetString("ERROR_RETRY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Votre système d’exploitation ne bénéficie pas du support de application pelroVo.
        /// </summary>
        public static string ERROR_UNSUPPORTED_LANGUAGE {
            get {
                return ResourceManager.GetString("ERROR_UNSUPPORTED_LANGUAGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Identifiant session.
        /// </summary>
        public static string EVENT_ID {
            get {
                return ResourceManager.GetString("EVENT_ID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez renseigner l’événement.
        /// </summary>
        public static string EVENT_ID_MANDATORY {
            get {
                return ResourceManager.GetString("EVENT_ID_MANDATORY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Quitter le mode intervenant.
        /// </summary>
        public static string EXIT_SPEAKER_MODE {
            get {
                return ResourceManager.GetString("EXIT_SPEAKER_MODE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à FAQ.
        /// </summary>
        public static string FAQ {
            get {
                return ResourceManager.GetString("FAQ", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fichier téléchargé.
        /// </summary>
        public static string FILE_DOWNLOADED {
            get {
                return ResourceManager.GetString("FILE_DOWNLOADED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fichier chargé depuis la machine.
        /// </summary>
        public static string FILE_LOADED {
            get {
                return ResourceManager.GetString("FILE_LOADED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Terminé.
        /// </summary>
        public static string FINISHED {
            get {
                return ResourceManager.GetString("FINISHED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Information sur la présentation.
        /// </summary>
        public static string GRP_VERSIONS_DETAILS {
            get {
                return ResourceManager.GetString("GRP_VERSIONS_DETAILS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Informations sur la version 0.
        /// </summary>
        public static string GRP_VERSIONS_DETAILS_0 {
            get {
                return ResourceManager.GetString("GRP_VERSIONS_DETAILS_0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fichiers à télécharger.
        /// </summary>
        public static string GRP_VERSIONS_DETAILS_SPEAKER {
            get {
                return ResourceManager.GetString("GRP_VERSIONS_DETAILS_SPEAKER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Accès gestionnaire.
        /// </summary>
        public static string HINT_MANAGER_ACCESS {
            get {
                return ResourceManager.GetString("HINT_MANAGER_ACCESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Accès espace intervenant.
        /// </summary>
        public static string HINT_SPEAKER_ACCESS {
            get {
                return ResourceManager.GetString("HINT_SPEAKER_ACCESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Information.
        /// </summary>
        public static string INFORMATION {
            get {
                return ResourceManager.GetString("INFORMATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La combinaison utilisateur et mot de passe fournie ne correspond à aucun compte..
        /// </summary>
        public static string INVALID_CREDENTIALS {
            get {
                return ResourceManager.GetString("INVALID_CREDENTIALS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le fichier {0} n’a pas le bon format.
        /// </summary>
        public static string INVALID_PATH_TYPE {
            get {
                return ResourceManager.GetString("INVALID_PATH_TYPE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à L’enregistrement selectionnée est invalide..
        /// </summary>
        public static string INVALID_SELECTED_RECORD {
            get {
                return ResourceManager.GetString("INVALID_SELECTED_RECORD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Démarrer la 
        ///capture des informations..
        /// </summary>
        public static string LBL_INFO_START {
            get {
                return ResourceManager.GetString("LBL_INFO_START", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Arrêter la 
        ///capture..
        /// </summary>
        public static string LBL_INFO_STOP {
            get {
                return ResourceManager.GetString("LBL_INFO_STOP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Documents disponibles.
        /// </summary>
        public static string LOADED_FILES {
            get {
                return ResourceManager.GetString("LOADED_FILES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Déconnexion.
        /// </summary>
        public static string LOGOUT {
            get {
                return ResourceManager.GetString("LOGOUT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Support pelroVo [20].
        /// </summary>
        public static string MAIL_SUPPORT_FROM {
            get {
                return ResourceManager.GetString("MAIL_SUPPORT_FROM", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Bonjour,
        ///
        ///Vous pouvez fermer cet email et lancer le téléchargement pelroVo
        ///
        ///Pour télécharger lire la vidéo, lancez le plugin pelroVo à partir de votre menu démarreur.
        ///
        ///Code de capture: {0}
        /// .
        /// </summary>
        public static string MAIL_SUPPORT_MESSAGE {
            get {
                return ResourceManager.GetString("MAIL_SUPPORT_MESSAGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Téléchargement 20#melriRo.
        /// </summary>
        public static string MAIL_SUPPORT_SUBJECT {
            get {
                return ResourceManager.GetString("MAIL_SUPPORT_SUBJECT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vous [20].
        /// </summary>
        public static string MAIL_SUPPORT_TO {
            get {
                return ResourceManager.GetString("MAIL_SUPPORT_TO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Accès gestionnaire.
        /// </summary>
        public static string MANAGER_ACCESS {
            get {
                return ResourceManager.GetString("MANAGER_ACCESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez renseigner votre email gestionnaire.
        /// </summary>
        public static string MANAGER_MANDATORY {
            get {
                return ResourceManager.GetString("MANAGER_MANDATORY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Agrandir.
        /// </summary>
        public static string MAXIMIZE {
            get {
                return ResourceManager.GetString("MAXIMIZE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Réduire.
        /// </summary>
        public static string MINIMIZE {
            get {
                return ResourceManager.GetString("MINIMIZE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vous devez sélectionner un micro et un écran à enregistrer..
        /// </summary>
        public static string MUST_SELECT_ONE_MICROPHONE_AND_ONE_SCREEN {
            get {
                return ResourceManager.GetString("MUST_SELECT_ONE_MICROPHONE_AND_ONE_SCREEN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Nom.
        /// </summary>
        public static string NAME {
            get {
                return ResourceManager.GetString("NAME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Charger un document.
        /// </summary>
        public static string NEW_UPLOAD {
            get {
                return ResourceManager.GetString("NEW_UPLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Charger la suivante.
        /// </summary>
        public static string NEXT_PRESENTATION {
            get {
                return ResourceManager.GetString("NEXT_PRESENTATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Annuler.
        /// </summary>
        public static string NO {
            get {
                return ResourceManager.GetString("NO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aucun micro selectionné, enregistrement sans microphone..
        /// </summary>
        public static string NO_MICROPHONE_SELECTED {
            get {
                return ResourceManager.GetString("NO_MICROPHONE_SELECTED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Il n’y a pas de présentation disponible pour l’instant.
        ///Vous pouvez charger votre présentation de l’évènement via le menu Déposer une présentation  reprendre votre enregistrement dans «Mon enregistrement».
        ///Si vous avez déjà déposé votre présentation et que vous la ne voyez pas s’afficher, vous devez vous assurer (pour les organisateurs) d’avoir caviardé la 1ère page de votre PowerPoint ou de remplacer le document (PDF) disponible via le mode reprise..
        /// </summary>
        public static string NO_PRESENTATION {
            get {
                return ResourceManager.GetString("NO_PRESENTATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aucun enregistrement effectué..
        /// </summary>
        public static string NO_RECORD {
            get {
                return ResourceManager.GetString("NO_RECORD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aucun écran selectionné, enregistrement sans écran..
        /// </summary>
        public static string NO_SCREEN_SELECTED {
            get {
                return ResourceManager.GetString("NO_SCREEN_SELECTED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aucune webcam selectionnée, enregistrement sans webcam..
        /// </summary>
        public static string NO_WEBCAM_SELECTED {
            get {
                return ResourceManager.GetString("NO_WEBCAM_SELECTED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Néant.
        /// </summary>
        public static string NONE {
            get {
                return ResourceManager.GetString("NONE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Un enregistrement existe.
        /// </summary>
        public static string ONE_RECORDING_EXISTS {
            get {
                return ResourceManager.GetString("ONE_RECORDING_EXISTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à ou.
        /// </summary>
        public static string OR {
            get {
                return ResourceManager.GetString("OR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Nouveau fichier détecté.
        /// </summary>
        public static string PPT_AVAILABLE {
            get {
                return ResourceManager.GetString("PPT_AVAILABLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Il y a 0 fichier(s) loué(s) à télécharger..
        /// </summary>
        public static string PPT_TO_DOWNLOAD_0 {
            get {
                return ResourceManager.GetString("PPT_TO_DOWNLOAD_0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Il y a 1 fichier(s) loué(s) (taille: .
        /// </summary>
        public static string PPT_TO_DOWNLOAD_1 {
            get {
                return ResourceManager.GetString("PPT_TO_DOWNLOAD_1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Il y a {0} fichier(s) loué(s) (taille: .
        /// </summary>
        public static string PPT_TO_DOWNLOAD_X {
            get {
                return ResourceManager.GetString("PPT_TO_DOWNLOAD_X", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Mettre à jour le prochain document.
        /// </summary>
        public static string PPT_UPLOADED {
            get {
                return ResourceManager.GetString("PPT_UPLOADED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le fichier source de la présentation n’a pas pu être téléchargé..
        /// </summary>
        public static string PRESENTATION_FILE_NOT_FOUND {
            get {
                return ResourceManager.GetString("PRESENTATION_FILE_NOT_FOUND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Ordre de passage.
        /// </summary>
        public static string PRESENTATION_LIST {
            get {
                return ResourceManager.GetString("PRESENTATION_LIST", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à La présentation a été téléchargée..
        /// </summary>
        public static string PRESENTATION_PUBLISHED {
            get {
                return ResourceManager.GetString("PRESENTATION_PUBLISHED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aucune capture intervenant l’a été détectée pour cette session..
        /// </summary>
        public static string PRESENTATION_VIDEO_NOT_FOUND {
            get {
                return ResourceManager.GetString("PRESENTATION_VIDEO_NOT_FOUND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Charger la précédente.
        /// </summary>
        public static string PREVIOUS_PRESENTATION {
            get {
                return ResourceManager.GetString("PREVIOUS_PRESENTATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Traitement terminé.
        /// </summary>
        public static string PROCESSING_COMPLETED {
            get {
                return ResourceManager.GetString("PROCESSING_COMPLETED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Détails de capture.
        /// </summary>
        public static string RECORD_DETAILS {
            get {
                return ResourceManager.GetString("RECORD_DETAILS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Enregistrement sauvegardé.
        /// </summary>
        public static string RECORD_SAVED {
            get {
                return ResourceManager.GetString("RECORD_SAVED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vidéos non uploadées.
        /// </summary>
        public static string RECORDED_VIDEOS {
            get {
                return ResourceManager.GetString("RECORDED_VIDEOS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Enregistrement en cours.
        /// </summary>
        public static string RECORDING {
            get {
                return ResourceManager.GetString("RECORDING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Rafraichir les périphériques.
        /// </summary>
        public static string REFRESH_DEVICES {
            get {
                return ResourceManager.GetString("REFRESH_DEVICES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Rafraichir les fichiers loués.
        /// </summary>
        public static string RELOAD_PRESENTATIONS {
            get {
                return ResourceManager.GetString("RELOAD_PRESENTATIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Ré-initialiser les téléchargements.
        /// </summary>
        public static string RESET_DOWNLOADS {
            get {
                return ResourceManager.GetString("RESET_DOWNLOADS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Rétablir.
        /// </summary>
        public static string RESTORE {
            get {
                return ResourceManager.GetString("RESTORE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Réessayer.
        /// </summary>
        public static string RETRY {
            get {
                return ResourceManager.GetString("RETRY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Accès gestionnaire.
        /// </summary>
        public static string ROOM_LOGIN {
            get {
                return ResourceManager.GetString("ROOM_LOGIN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez renseigner un nom d’accès gestionnaire.
        /// </summary>
        public static string ROOM_LOGIN_MANDATORY {
            get {
                return ResourceManager.GetString("ROOM_LOGIN_MANDATORY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Mot de passe gestionnaire.
        /// </summary>
        public static string ROOM_PASSWORD {
            get {
                return ResourceManager.GetString("ROOM_PASSWORD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez renseigner un mot de passe gestionnaire.
        /// </summary>
        public static string ROOM_PASSWORD_MANDATORY {
            get {
                return ResourceManager.GetString("ROOM_PASSWORD_MANDATORY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Enregistrer les paramètres.
        /// </summary>
        public static string SAVE_SETTINGS {
            get {
                return ResourceManager.GetString("SAVE_SETTINGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Prévu le {0}.
        /// </summary>
        public static string SCHEDULED_AT {
            get {
                return ResourceManager.GetString("SCHEDULED_AT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Écran.
        /// </summary>
        public static string SCREEN {
            get {
                return ResourceManager.GetString("SCREEN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Écran à enregistrer.
        /// </summary>
        public static string SCREEN_TO_RECORD {
            get {
                return ResourceManager.GetString("SCREEN_TO_RECORD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Voir tous les événements.
        /// </summary>
        public static string SEE_ALL_EVENTS {
            get {
                return ResourceManager.GetString("SEE_ALL_EVENTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Voir l&apos;aperçu (pour débugger).
        /// </summary>
        public static string SEE_PREVIEW {
            get {
                return ResourceManager.GetString("SEE_PREVIEW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Événement.
        /// </summary>
        public static string SELECT_EVENT {
            get {
                return ResourceManager.GetString("SELECT_EVENT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Présentation.
        /// </summary>
        public static string SELECT_PRESENTATION {
            get {
                return ResourceManager.GetString("SELECT_PRESENTATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Sélectionner une webcam ou un écran pour afficher un aperçu..
        /// </summary>
        public static string SELECT_WEBCAM_OR_SCREEN {
            get {
                return ResourceManager.GetString("SELECT_WEBCAM_OR_SCREEN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Envoyer les logs.
        /// </summary>
        public static string SEND_LOGS {
            get {
                return ResourceManager.GetString("SEND_LOGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paramètres enregistrés.
        /// </summary>
        public static string SETTINGS_SAVED {
            get {
                return ResourceManager.GetString("SETTINGS_SAVED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Intervenant.
        /// </summary>
        public static string SPEAKER {
            get {
                return ResourceManager.GetString("SPEAKER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Accès intervenant.
        /// </summary>
        public static string SPEAKER_ACCESS {
            get {
                return ResourceManager.GetString("SPEAKER_ACCESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Nom d&apos;accès intervenant.
        /// </summary>
        public static string SPEAKER_LOGIN {
            get {
                return ResourceManager.GetString("SPEAKER_LOGIN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez renseigner un nom d’accès intervenant.
        /// </summary>
        public static string SPEAKER_LOGIN_MANDATORY {
            get {
                return ResourceManager.GetString("SPEAKER_LOGIN_MANDATORY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Mot de passe intervenant.
        /// </summary>
        public static string SPEAKER_PASSWORD {
            get {
                return ResourceManager.GetString("SPEAKER_PASSWORD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Veuillez renseigner le mot de passe intervenant.
        /// </summary>
        public static string SPEAKER_PASSWORD_MANDATORY {
            get {
                return ResourceManager.GetString("SPEAKER_PASSWORD_MANDATORY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le fichier vidéo intervenant existe déjà!{Environment.NewLine}Voulez-vous l&apos;écraser.
        /// </summary>
        public static string SPEAKER_VIDEO_FILE_EXISTS {
            get {
                return ResourceManager.GetString("SPEAKER_VIDEO_FILE_EXISTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le fichier vidéo intervenant n’a pas pu être téléchargé..
        /// </summary>
        public static string SPEAKER_VIDEO_NOT_FOUND {
            get {
                return ResourceManager.GetString("SPEAKER_VIDEO_NOT_FOUND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Démarrer.
        /// </summary>
        public static string START {
            get {
                return ResourceManager.GetString("START", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Finalisation de la capture.
        /// </summary>
        public static string STEP_FINISH {
            get {
                return ResourceManager.GetString("STEP_FINISH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Mise à jour du fichier de présentation sur le serveur.
        /// </summary>
        public static string STEP_PRESENTATION_FILE {
            get {
                return ResourceManager.GetString("STEP_PRESENTATION_FILE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Synchronisation des vidéos.
        /// </summary>
        public static string STEP_SYNCHRO {
            get {
                return ResourceManager.GetString("STEP_SYNCHRO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à  Uploading basse définition.
        /// </summary>
        public static string STEP_THUMBNAILS {
            get {
                return ResourceManager.GetString("STEP_THUMBNAILS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à  Uploading haute définition.
        /// </summary>
        public static string STEP_VIDEO_1 {
            get {
                return ResourceManager.GetString("STEP_VIDEO_1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à  Uploading devant.
        /// </summary>
        public static string STEP_VIDEO_2 {
            get {
                return ResourceManager.GetString("STEP_VIDEO_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Arrêter.
        /// </summary>
        public static string STOP {
            get {
                return ResourceManager.GetString("STOP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Arrêt de l’enregistrement en cours....
        /// </summary>
        public static string STOPPING_RECORD {
            get {
                return ResourceManager.GetString("STOPPING_RECORD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Valider.
        /// </summary>
        public static string SUBMIT {
            get {
                return ResourceManager.GetString("SUBMIT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Support technique.
        /// </summary>
        public static string SUPPORT {
            get {
                return ResourceManager.GetString("SUPPORT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à 0 fichier a été supprimé..
        /// </summary>
        public static string SUPPORT_0_FILE_DELETED {
            get {
                return ResourceManager.GetString("SUPPORT_0_FILE_DELETED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à 1 fichier a été supprimé..
        /// </summary>
        public static string SUPPORT_1_FILE_DELETED {
            get {
                return ResourceManager.GetString("SUPPORT_1_FILE_DELETED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Attention ! Cette opération est irréversible. {0}.
        ///    Voulez-vous confirmer la suppression ?.
        /// </summary>
        public static string SUPPORT_CONFIRM_RECORD_DELETION {
            get {
                return ResourceManager.GetString("SUPPORT_CONFIRM_RECORD_DELETION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à {0} fichiers ont été supprimés..
        /// </summary>
        public static string SUPPORT_X_FILES_DELETED {
            get {
                return ResourceManager.GetString("SUPPORT_X_FILES_DELETED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Téléchargement en cours.
        /// </summary>
        public static string SYSTEM_CURRENTLY_DOWNLOADING {
            get {
                return ResourceManager.GetString("SYSTEM_CURRENTLY_DOWNLOADING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Envoi de données en cours.
        /// </summary>
        public static string SYSTEM_CURRENTLY_TRANSFERING_DATA {
            get {
                return ResourceManager.GetString("SYSTEM_CURRENTLY_TRANSFERING_DATA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Téléchargement ou envoi de données en cours.
        /// </summary>
        public static string SYSTEM_CURRENTLY_TRANSFERING_DATA_BEFORE_QUIT {
            get {
                return ResourceManager.GetString("SYSTEM_CURRENTLY_TRANSFERING_DATA_BEFORE_QUIT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Upload en cours.
        /// </summary>
        public static string SYSTEM_CURRENTLY_UPLOADING {
            get {
                return ResourceManager.GetString("SYSTEM_CURRENTLY_UPLOADING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Fichiers loués.
        /// </summary>
        public static string TAB_PRESENTATIONS_TITLE {
            get {
                return ResourceManager.GetString("TAB_PRESENTATIONS_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paramètres.
        /// </summary>
        public static string TAB_SETTINGS_TITLE {
            get {
                return ResourceManager.GetString("TAB_SETTINGS_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Espace intervenant.
        /// </summary>
        public static string TAB_SPEAKER_MODE_TITLE {
            get {
                return ResourceManager.GetString("TAB_SPEAKER_MODE_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Mes enregistrements.
        /// </summary>
        public static string TAB_UPLOADS_TITLE {
            get {
                return ResourceManager.GetString("TAB_UPLOADS_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Thumbnails folder doesn&apos;t exists, attachements could be not delivered !.
        /// </summary>
        public static string THUMBNAILS_PATH_NOT_FOUND {
            get {
                return ResourceManager.GetString("THUMBNAILS_PATH_NOT_FOUND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Heure.
        /// </summary>
        public static string TIME {
            get {
                return ResourceManager.GetString("TIME", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Horodatage de la présentation/capture non trouvé..
        /// </summary>
        public static string TIMINGS_NOT_FOUND {
            get {
                return ResourceManager.GetString("TIMINGS_NOT_FOUND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à À télécharger.
        /// </summary>
        public static string TO_BE_DOWNLOADED {
            get {
                return ResourceManager.GetString("TO_BE_DOWNLOADED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Activer les logs par défaut.
        /// </summary>
        public static string TOOLTIP_ACTIVATE_LOGS {
            get {
                return ResourceManager.GetString("TOOLTIP_ACTIVATE_LOGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à English.
        /// </summary>
        public static string TOOLTIP_ENGLISH {
            get {
                return ResourceManager.GetString("TOOLTIP_ENGLISH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à France.
        /// </summary>
        public static string TOOLTIP_FRANCE {
            get {
                return ResourceManager.GetString("TOOLTIP_FRANCE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Micro disponible.
        /// </summary>
        public static string TOOLTIP_MICROPHONE_ACTIVATED {
            get {
                return ResourceManager.GetString("TOOLTIP_MICROPHONE_ACTIVATED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Micro indisponible.
        /// </summary>
        public static string TOOLTIP_MICROPHONE_DESACTIVATED {
            get {
                return ResourceManager.GetString("TOOLTIP_MICROPHONE_DESACTIVATED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Rafraichir les documents si une nouvelle version est disponible côté gestionnaire.
        /// </summary>
        public static string TOOLTIP_REFRESH_PRESENTATIONS {
            get {
                return ResourceManager.GetString("TOOLTIP_REFRESH_PRESENTATIONS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Webcam disponible.
        /// </summary>
        public static string TOOLTIP_WEBCAM_ACTIVATED {
            get {
                return ResourceManager.GetString("TOOLTIP_WEBCAM_ACTIVATED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Webcam indisponible.
        /// </summary>
        public static string TOOLTIP_WEBCAM_DESACTIVATED {
            get {
                return ResourceManager.GetString("TOOLTIP_WEBCAM_DESACTIVATED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Mode gestionnaire.
        /// </summary>
        public static string UI_CHOICE_EVENT_TITLE {
            get {
                return ResourceManager.GetString("UI_CHOICE_EVENT_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Mode Gestionnaire.
        /// </summary>
        public static string UI_CONNECTION_TITLE {
            get {
                return ResourceManager.GetString("UI_CONNECTION_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à pelroVo.
        /// </summary>
        public static string UI_MAIN_TITLE {
            get {
                return ResourceManager.GetString("UI_MAIN_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à PDF Files (*.pdf)|*.PDF|Powerpoint files (*.ppt;*.pptx)|*.ppt;*pptx.
        /// </summary>
        public static string UI_OPEN_FILE_FILTERS {
            get {
                return ResourceManager.GetString("UI_OPEN_FILE_FILTERS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Sélectionnez la présentation à animer....
        /// </summary>
        public static string UI_OPEN_FILE_PRESENTATION {
            get {
                return ResourceManager.GetString("UI_OPEN_FILE_PRESENTATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à PDF Viewer.
        /// </summary>
        public static string UI_PDF_VIEWER_TITLE {
            get {
                return ResourceManager.GetString("UI_PDF_VIEWER_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Aperçu vidéo.
        /// </summary>
        public static string UI_PREVIEW_TITLE {
            get {
                return ResourceManager.GetString("UI_PREVIEW_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Choisir la présentation.
        /// </summary>
        public static string UI_RECORDING_TITLE {
            get {
                return ResourceManager.GetString("UI_RECORDING_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Support.
        /// </summary>
        public static string UI_SUPPORT_TITLE {
            get {
                return ResourceManager.GetString("UI_SUPPORT_TITLE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible de créer le répertoire d’enregistrement.
        /// </summary>
        public static string UNABLE_TO_CREATE_RECORDING_DIRECTORY {
            get {
                return ResourceManager.GetString("UNABLE_TO_CREATE_RECORDING_DIRECTORY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible de créaer le fichier ZIP..
        /// </summary>
        public static string UNABLE_TO_CREATE_ZIP {
            get {
                return ResourceManager.GetString("UNABLE_TO_CREATE_ZIP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Unable to delete file: {0}.
        /// </summary>
        public static string UNABLE_TO_DELETE_FILE {
            get {
                return ResourceManager.GetString("UNABLE_TO_DELETE_FILE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible d&apos;obtenir les informations S3 pour le téléchargement de la présentation!.
        /// </summary>
        public static string UNABLE_TO_GET_S3_OBJECT_URL {
            get {
                return ResourceManager.GetString("UNABLE_TO_GET_S3_OBJECT_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible d&apos;obtenir les informations S3 pour l&apos;envoi des captures!.
        /// </summary>
        public static string UNABLE_TO_GET_S3_TOKEN {
            get {
                return ResourceManager.GetString("UNABLE_TO_GET_S3_TOKEN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible d&apos;obtenir les informations de l&apos;intervenant!.
        /// </summary>
        public static string UNABLE_TO_GET_VIDEO_TOKEN {
            get {
                return ResourceManager.GetString("UNABLE_TO_GET_VIDEO_TOKEN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible de démarrer la présentation pdf (Adobe non installé ?).
        /// </summary>
        public static string UNABLE_TO_START_PDF_PRESENTATION {
            get {
                return ResourceManager.GetString("UNABLE_TO_START_PDF_PRESENTATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Impossible de démarrer la présentation ppt..
        /// </summary>
        public static string UNABLE_TO_START_PPT_PRESENTATION {
            get {
                return ResourceManager.GetString("UNABLE_TO_START_PPT_PRESENTATION", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Unable to start webcam preview!.
        /// </summary>
        public static string UNABLE_TO_START_WEBCAM_PREVIEW {
            get {
                return ResourceManager.GetString("UNABLE_TO_START_WEBCAM_PREVIEW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Unable to start webcam recording!.
        /// </summary>
        public static string UNABLE_TO_START_WEBCAM_RECORDING {
            get {
                return ResourceManager.GetString("UNABLE_TO_START_WEBCAM_RECORDING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Envoyer la capture en production.
        /// </summary>
        public static string UPLOAD {
            get {
                return ResourceManager.GetString("UPLOAD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Envoyer les captures en production.
        /// </summary>
        public static string UPLOAD_ALL {
            get {
                return ResourceManager.GetString("UPLOAD_ALL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Upload terminé.
        /// </summary>
        public static string UPLOAD_FINISHED {
            get {
                return ResourceManager.GetString("UPLOAD_FINISHED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Captures produites.
        /// </summary>
        public static string UPLOADED_VIDEOS {
            get {
                return ResourceManager.GetString("UPLOADED_VIDEOS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Envoi en cours.
        /// </summary>
        public static string UPLOADING {
            get {
                return ResourceManager.GetString("UPLOADING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Capture enregistrée.
        /// </summary>
        public static string VIDEO_RECORDED {
            get {
                return ResourceManager.GetString("VIDEO_RECORDED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Le token pour l&apos;envoi de ce fichier n&apos;a pas pu être trouvé!.
        /// </summary>
        public static string VIDEO_TOKEN_NOT_FOUND {
            get {
                return ResourceManager.GetString("VIDEO_TOKEN_NOT_FOUND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Vidéos envoyées .
        /// </summary>
        public static string VIDEOS_UPLOADED {
            get {
                return ResourceManager.GetString("VIDEOS_UPLOADED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à En attente.
        /// </summary>
        public static string WAITING {
            get {
                return ResourceManager.GetString("WAITING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Attention !.
        /// </summary>
        public static string WARNING {
            get {
                return ResourceManager.GetString("WARNING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paramètres avancés.
        /// </summary>
        public static string WEBCAM_ADVANCED_SETTINGS {
            get {
                return ResourceManager.GetString("WEBCAM_ADVANCED_SETTINGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Paramètres de webcam.
        /// </summary>
        public static string WEBCAM_SIMPLE_SETTINGS {
            get {
                return ResourceManager.GetString("WEBCAM_SIMPLE_SETTINGS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à {0} enregistrements existent.
        /// </summary>
        public static string X_RECORDING_EXISTS {
            get {
                return ResourceManager.GetString("X_RECORDING_EXISTS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recherche une chaîne localisée semblable à Oui.
        /// </summary>
        public static string YES {
            get {
                return ResourceManager.GetString("YES", resourceCulture);
            }
        }
    }
}
