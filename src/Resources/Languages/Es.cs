/*
 * Supplies the Spanish text for every user-facing string the app reads through ILanguage. Each
 * member is a read-only property that returns one fixed literal. The members are grouped by
 * screen: sidebar and toolbar, editor formatting buttons, settings and themes, dialogs, encryption
 * prompts, the sync hub and its action reasons, the home page, the vault graph map and editor
 * status lines. No state is held, so the properties can be read in any order and any number of
 * times. Some values are composite-format templates with numbered placeholders. Others end in a
 * separator so that text can be appended after them.
 */
namespace FoxNotes.Resources.Languages;

/// <summary>
/// Es implements ILanguage, so it must provide a public string property for every member the
/// interface declares. If a member is added to the interface without a matching property here, the
/// project stops compiling. Each property is expression-bodied and has no backing field. Reading it
/// returns the literal directly, and the text cannot be changed at run time.
/// </summary>
public class Es : ILanguage
{
    public string SidebarFiles => "Archivos";
    public string NewNote => "+ Nuevo";
    public string SettingsBtn => "Configuración de FoxNotes";
    /// <summary>
    /// The emoji is part of the string itself. Any control that shows this value gets the icon and
    /// the words together, with no separate image.
    /// </summary>
    public string ChangeFolder => "📁 Cambiar Directorio";
    public string SearchPlaceholder => "Buscar en nota...";
    public string SearchBtn => "Buscar";
    public string PdfBtn => "PDF";
    public string EditBtn => "Editar";
    public string SaveBtn => "Guardar";
    public string RenameBtn => "Renombrar";
    public string DeleteBtn => "Borrar";
    public string CloseBtn => "Cerrar";
    public string CancelBtn => "Cancelar";
    public string EditorCodeMode => "Código";
    public string EditorVisualMode => "Visual";
    
    /// <summary>
    /// These captions are single letters or short heading tags left untranslated. They work as
    /// compact button faces rather than words, so translating them would change the button width
    /// and look.
    /// </summary>
    public string FormatBold => "B";
    public string FormatItalic => "I";
    public string FormatH2 => "H2";
    public string FormatH3 => "H3";
    public string FormatLink => "Link";
    public string FormatImg => "Img";
    public string FormatUploadImg => "Subir Img";
    public string FormatTable => "Tabla";

    // ⭐ BOTONES TRADUCIDOS
    public string FormatUnderline => "U";
    /// <summary>
    /// The inline-code caption is one backtick and the block caption is three. These are the
    /// Markdown markers for inline code and fenced code blocks, shown literally on the buttons.
    /// </summary>
    public string FormatCodeInline => "`";
    public string FormatCodeBlock => "```";

    public string SettingsGlobalTitle => "Configuración Global";
    public string SectionInterface => "Interfaz Base";
    public string SectionTitleBar => "Barra de Título";
    public string SectionRendering => "Renderizado de Notas";
    public string LabelAppBg => "Color de Fondo App:";
    public string LabelAppText => "Color Texto Interfaz:";
    public string LabelTitleBg => "Fondo del Título:";
    public string LabelTitleText => "Texto del Título:";
    public string LabelNoteBg => "Fondo de la Nota:";
    public string LabelNoteFontColor => "Color de Letra:";
    public string LabelNoteLinkColor => "Color de Enlaces:";
    public string LabelFontSize => "Tamaño de Fuente:";
    /// <summary>
    /// The upper-case caption is quoted word for word inside ThemePresetApplied below. If this text
    /// changes, that message must change with it, or it will point to a button label that no longer
    /// exists.
    /// </summary>
    public string BtnSaveConfig => "GUARDAR";

    // ⭐ TABLAS Y CÓDIGO
    public string SectionTables => "📊 Colores de Tablas";
    public string LabelTableHeaderBg => "Fondo Encabezado:";
    public string LabelTableHeaderText => "Texto Encabezado:";
    public string LabelTableBorder => "Borde Cuadrícula:";
    public string SectionCode => "💻 Colores de Bloques Code";
    public string LabelCodeBlockBg => "Fondo Code:";
    public string LabelCodeBlockText => "Texto Code:";

        // ⭐ BOTONES DE TEMA AUTOMÁTICO
    public string BtnAutoDarkTheme => "🌙 Aplicar Tema Oscuro";
    public string BtnAutoLightTheme => "☀️ Aplicar Tema Claro";
    /// <summary>
    /// The message tells the user to click GUARDAR, which is the exact value of BtnSaveConfig.
    /// Preset values are described as only loaded, so nothing takes effect until that button is
    /// pressed.
    /// </summary>
    public string ThemePresetApplied => "Valores de tema cargados. Personaliza si lo deseas, luego haz clic en GUARDAR.";

    public string AppDefaultTitle => "FoxNotes";
    /// <summary>
    /// The value ends in a colon and a space so that text appended after it stays separated. For
    /// example, appending Trabajo gives "...actual: Trabajo" rather than two words run together.
    /// </summary>
    public string NotebookTitlePrefix => "Cuaderno de FoxNotes actual: ";
    public string MsgError => "Error";
    /// <summary>
    /// This prefix also ends in ": ". The folder text that follows it reads as a separate item
    /// after the colon.
    /// </summary>
    public string MsgFolderAccessError => "Carpeta no accesible: ";
    public string PromptNewNoteTitle => "Nueva Nota";
    public string PromptNewNotePlaceholder => "Nombre de la nota:";
    public string MsgDeleteConfirmTitle => "Borrar";
    /// <summary>
    /// {0} is a composite-format placeholder, and the single quotes around it belong to the
    /// template. Formatting it with Compras gives ¿Borrar 'Compras'?.
    /// </summary>
    public string MsgDeleteConfirmBody => "¿Borrar '{0}'?";
    public string MsgRenameTitle => "Renombrar";
    public string MsgRenamePlaceholder => "Nuevo nombre:";
    public string MsgNoteNotFoundTitle => "Nota no encontrada";
    /// <summary>
    /// There is one placeholder, {0}. It sits inside quotes in the middle of the first sentence,
    /// and a question follows it, so the argument count must stay at exactly one.
    /// </summary>
    public string MsgNoteNotFoundBody => "El registro '{0}' no existe en la nota. ¿Deseas crearlo ahora?";
    public string MsgSelectFolderWarning => "Primero debes seleccionar una carpeta de trabajo.";
    public string BacklinksHeader => "🔗 Referencias a esta nota:";
    public string TocTitle => "Contenidos";
    public string TocGoToTop => "↑ Ir al inicio";
    /// <summary>
    /// Unlike the folder-access prefix, this ends in a colon with no trailing space. Any detail
    /// appended directly would touch the colon unless the caller adds its own separator.
    /// </summary>
    public string MsgCriticalRenderError => "Error crítico de renderizado:";
    
    public string Yes => "Sí";
    public string No => "No";
    public string MsgWelcomeTitle => "FoxNotes";
    public string MsgWelcomeBody => "Para comenzar, FoxNotes necesita una Carpeta de Trabajo activa para almacenar tus notas y archivos.";
    public string MsgNoFolderWarning => "No hay una carpeta de trabajo activa. Por favor, selecciona una.";
    
    public string MsgPdfSuccessTitle => "Exportación Exitosa";
    public string MsgPdfSuccess => "La Nota ha sido guardada como PDF en tu computadora.";
    public string MsgPdfErrorTitle => "Error de Exportación";
    public string MsgPdfErrorBody => "No se pudo compilar el archivo PDF desde el visor.";
    
    public string MsgImportImgTitle => "Seleccionar Imagen para la Nota";
    public string MsgImportImgError => "No se pudo importar la imagen";
    
    public string AboutBtn => "Acerca de";
    public string AboutTitle => "Acerca de FoxNotes";
    /// <summary>
    /// The \n escape inserts a newline, so the message is two lines wherever the display honours
    /// line breaks.
    /// </summary>
    public string AboutMessage => "FoxNotes v1.0.2306.1833\nJane Doe (C) 2026";
    public string AboutWeb => "🌐 Visitar Web";
    public string AboutKofi => "🧡 Apoyarme en Ko-fi";

    public string EncryptedFile => "🔒 Cifrada";
    public string RegularFile => "📄 Regular";
    public string AskNoteTypeTitle => "Tipo de Nota";
    public string AskNoteTypeMessage => "¿Deseas crear una nota regular o una nota cifrada?";
    public string RegularNoteType => "Regular";
    public string EncryptedNoteType => "Cifrada (protegida con contraseña)";
    public string PasswordDialogTitle => "Establecer Contraseña";
    public string PasswordPrompt => "Contraseña:";
    public string ConfirmPasswordPrompt => "Confirmar contraseña:";
    public string IterationsLabel => "Iteraciones SHA-512 (seguridad/rendimiento):";
    public string PasswordsDoNotMatch => "Las contraseñas no coinciden.";
    public string InvalidPassword => "Contraseña incorrecta.";
    public string ChangePasswordButton => "Cambiar contraseña";
    public string ChangePasswordDialogTitle => "Cambiar Contraseña de la Nota";
    public string NewPasswordPrompt => "Nueva contraseña:";
    public string ConfirmNewPasswordPrompt => "Confirmar nueva contraseña:";
    public string LoadingDecryptMessage => "Descifrando nota, por favor espera...";
    public string PasswordRequiredTitle => "Contraseña requerida";
    public string PasswordRequiredMessage => "Esta nota está cifrada. Por favor, introduce la contraseña:";
    /// <summary>
    /// Unlike its neighbours, this value is an English, identifier-style word rather than Spanish
    /// display text. Translating it would change the value every reader of this property receives.
    /// </summary>
    public string DefaultIterationsSetting => "DefaultIterations";

    public string MsgExportingPdf => "Exportando a PDF, por favor espera...";

    // ⭐ SINCRONIZACIÓN
    public string SyncHubTitle => "FoxNotes Sync";
    public string SyncProviderLabel => "Proveedor";
    public string SyncFolderLabel => "Carpeta local";
    public string SyncLastSyncLabel => "Última sincronización";
    public string SyncNever => "Nunca";
    public string SyncNotConfigured => "La sincronización no está configurada para esta carpeta.";
    public string SyncConfigureBtn => "Configurar";
    public string SyncNowBtn => "Sincronizar ahora";
    public string SyncDisconnectBtn => "Desvincular";
    public string SyncCloseBtn => "Cerrar";
    public string SyncProviderSheetTitle => "Proveedor de sincronización";
    public string SyncProviderGoogleDrive => "Google Drive";
	public string SyncProviderLocalFolderBackup => "Carpeta local / Backup";
    public string SyncProviderDropbox => "Dropbox";
	public string SyncProviderWebDav => "WebDAV";
	
    /// <summary>
    /// All sync status strings begin with the same cloud symbol and a space. The busy and error
    /// states add a word after that prefix.
    /// </summary>
    public string SyncStatusNoSync => "☁ Sin sync";
    public string SyncStatusPending => "☁ Pendiente";
    public string SyncStatusRunning => "☁ Sincronizando...";
    public string SyncStatusError => "☁ Error";
    /// <summary>
    /// The success statuses pair the cloud prefix with a provider name and a trailing check mark.
    /// There is one per provider.
    /// </summary>
    public string SyncStatusGoogleDriveOk => "☁ Google Drive ✓";
    public string SyncStatusLocalFolderOk => "☁ Carpeta local ✓";
	public string SyncStatusWebDavOk => "☁ WebDAV ✓";
	
    public string SyncWebDavUrlPrompt => "URL del servidor WebDAV. Ejemplo: http://192.168.60.1/ o https://example.com/webdav/";
    public string SyncWebDavUserPrompt => "Usuario. Dejalo vacío para servidores WebDAV locales/anónimos.";
    public string SyncWebDavPasswordPrompt => "Contraseña. Dejala vacía para servidores WebDAV locales/anónimos.";
    public string SyncWebDavPasswordPlaceholder => "Contraseña, o vacío";
    public string SyncWebDavTesting => "Probando servidor WebDAV...";
    public string SyncWebDavConfigured => "WebDAV configurado correctamente.";
    public string SyncWebDavConfiguredNoSync => "WebDAV configurado. Todavía no se ha sincronizado esta carpeta.";
    public string SyncWebDavConfigError => "Error configurando WebDAV.";
    public string SyncWebDavMissingConfig => "WebDAV está seleccionado, pero no hay URL de servidor configurada.";
    public string SyncWebDavInvalidUrl => "URL WebDAV inválida.";

    public string SyncWebDavDetectedMethods => "Métodos detectados";
    public string SyncWebDavWarnings => "Advertencias";
    public string SyncWebDavErrors => "Errores";
    public string SyncGoogleDriveConnecting => "Conectando con Google Drive...";
    public string SyncGoogleDriveConfigured => "Google Drive configurado correctamente.";
    public string SyncGoogleDriveConfiguredNoSync => "Google Drive configurado. Todavía no se ha sincronizado esta carpeta.";
    public string SyncLocalFolderConfigured => "Carpeta local configurada como destino de sincronización / backup.";
    public string SyncNoProviderConfigured => "No hay proveedor de sincronización configurado.";
    public string SyncNoValidLocalFolder => "No hay carpeta local válida.";
    public string SyncFailedPending => "Sync pendiente. No se pudo sincronizar";
    public string SyncRunningMessage => "Sincronizando...";
    public string SyncDisconnectTitle => "Desvincular sincronización";
    /// <summary>
    /// The confirmation spells out that remote files are kept and only local sync settings are
    /// removed. It ends with a question, so it is meant to be answered with the Yes and No captions
    /// above.
    /// </summary>
    public string SyncDisconnectMessage => "Esto quitará la configuración local de sincronización para esta carpeta. No borrará archivos remotos. ¿Continuar?";
    public string SyncDisconnected => "Sincronización desvinculada para esta carpeta.";
    public string ProviderNotImplemented => "Proveedor todavía no implementado.";

    // ⭐ HOME
    public string HomeSelectNote => "Seleccioná una nota para comenzar.";
    public string HomeNotebook => "Cuaderno";
    public string HomeSync => "Sincronización";
    public string HomeLastSync => "Última sincronización";
    public string HomeTip => "Consejo";
    public string HomeTipText => "Usá la lista lateral para abrir, crear o sincronizar notas.";
    public string HomeFooter => "Local-first · Sin telemetría · Tus archivos son tuyos";
    public string HomeNoFolder => "Sin carpeta";

    public string HomeGraphMapTitle => "🗺️ Mapa de bóveda";
    public string HomeGraphMapAction => "Construir / Abrir mapa";
    public string GraphBackHome => "⬅ Volver al inicio";
    /// <summary>
    /// This template takes four arguments in order: shown nodes, total nodes, shown relations and
    /// total relations. For example, 500, 1200, 800 and 3000 give "Mostrando 500 de 1200 nodos y
    /// 800 de 3000 relaciones." The literal br tag becomes a line break only where the text is read
    /// as HTML.
    /// </summary>
    public string GraphTruncatedWarning => "⚠️ Grafo truncado para mantener rendimiento.<br/>Mostrando {0} de {1} nodos y {2} de {3} relaciones.";
    public string GraphSearchPlaceholder => "Buscar nodo... (Ctrl+F)";
    public string GraphSearchPrevious => "Resultado anterior";
    public string GraphSearchNext => "Resultado siguiente";
    public string GraphSearchClear => "Limpiar búsqueda";
    /// <summary>
    /// The hint lists the controls in one line separated by vertical bars. It only describes the
    /// 10-second idle rotation and the R reset. Changing the text does not change that behaviour.
    /// </summary>
    public string GraphHint => "🖱️ Click nodo = menú | Arrastra nodo = mover nodo | Fondo = rotar | Shift+fondo = mover vista | Rueda = zoom | Idle 10s = auto-rotación | R = reset";
    public string GraphNoResults => "Sin resultados";
    public string GraphActionNotAvailable => "No disponible";
    public string GraphActionOpenNote => "Abrir nota";
    public string GraphActionPreviewImage => "Vista previa";
    /// <summary>
    /// {0} is the degree and {1} is the connection count, in that order. For example, 3 and 5 give
    /// "Grado: 3 | Conexiones: 5".
    /// </summary>
    public string GraphDegreeAndConnections => "Grado: {0} | Conexiones: {1}";
    public string GraphKindNote => "Nota";
    public string GraphKindImage => "Imagen";
    public string GraphKindMissingNote => "Nota faltante";
    public string GraphKindMissingImage => "Imagen faltante";
    public string GraphMapTitle => "🗺️ Mapa de Bóveda";
    /// <summary>
    /// The template labels the inserted value as UTC. It does no time conversion itself, so the
    /// argument is shown exactly as supplied.
    /// </summary>
    public string GraphBuiltUtc => "Construido: {0} UTC";
    public string GraphTotalNodes => "📊 Nodos totales";
    public string GraphTotalRelationships => "🔗 Relaciones totales";
    public string GraphNotes => "📝 Notas";
    public string GraphEncryptedNotesSkipped => "🔒 Notas cifradas (omitidas)";
    public string GraphImages => "🖼️ Imágenes";
    public string GraphOrphanImages => "🕳️ Imágenes huérfanas";
    public string GraphUnreferencedNotes => "🔴 Notas sin enlaces entrantes";
    public string GraphBrokenWikiLinks => "❌ Enlaces wiki rotos";
    public string GraphBrokenImageReferences => "❌ Referencias a imágenes rotas";
    public string GraphSharedImageRelations => "🤝 Relaciones por imagen compartida";
    public string GraphIndexSanitization => "⚠️ Saneamiento del índice";
    public string GraphDuplicateFileNames => "Nombres de archivo duplicados";
    public string GraphSubfolderFilesSkipped => "Archivos en subcarpetas (omitidos)";
    public string GraphConflictFilesSkipped => "Archivos .conflict. (omitidos)";
    public string GraphUnknownKindSkipped => "FileKind desconocido (omitido)";
    public string GraphEmptyEntriesSkipped => "Entradas vacías (omitidas)";
    public string GraphWarnings => "📋 Advertencias";
    /// <summary>
    /// {0} is the number of warnings not listed. For example, 7 gives "...y 7 advertencias más."
    /// </summary>
    public string GraphMoreWarnings => "...y {0} advertencias más.";
    public string GraphBuildingMap => "Construyendo mapa de bóveda.";
    /// <summary>
    /// The \n puts the error detail passed as {0} on its own line below the fixed sentence.
    /// </summary>
    public string GraphBuildErrorMessage => "No se pudo construir el mapa:\n{0}";
    public string GraphInvalidFileName => "El nombre del archivo no es válido.";
    public string GraphEncryptedNotesCannotOpen => "Las notas cifradas no se pueden abrir desde el mapa.";
    public string GraphFileIsNotTextNote => "El archivo no es una nota de texto.";
    public string GraphFileUnavailable => "El archivo no existe o no está disponible.";
    public string GraphEncryptedImagesCannotPreview => "Las imágenes cifradas no se pueden previsualizar desde el mapa.";
    public string GraphFileEmpty => "El archivo está vacío.";
    public string GraphImageTooLarge => "La imagen es demasiado grande para previsualizar.";
    public string GraphPreviewTitle => "Vista previa";
    public string GraphPreviewError => "No se pudo mostrar la vista previa.";
    /// <summary>
    /// {0} receives the read failure detail, which is appended after the colon and space.
    /// </summary>
    public string GraphReadImageError => "No se pudo leer la imagen: {0}";

    public string LoadingGeneric => "Cargando...";
    public string OkBtn => "OK";
    public string PasswordPlaceholder => "Contraseña...";
    public string PasswordConfirmPlaceholder => "Confirma la contraseña...";
    public string PasswordChangedTitle => "Contraseña";
    public string PasswordChangedSuccessfully => "La contraseña se cambió correctamente.";

    public string SyncDefaultDisplayName => "Sin configurar";
    public string SyncNoRunsYet => "Sin sincronizaciones todavía.";
    public string SyncGoogleDriveConfigError => "Error configurando Google Drive.";
    public string SyncLocalFolderDisplayPrefix => "Carpeta local";
    public string SyncLocalFolderMissing => "La carpeta local de sincronización ya no existe o no está configurada.";
    public string SyncResultLabel => "Resultado";
    public string SyncActionsLabel => "Acciones";
    public string SyncConflictsLabel => "Conflictos";
    public string SyncErrorsLabel => "Errores";
    /// <summary>
    /// SyncErrorsLabel and SyncErrorsHeader both return Errores, and so does SyncWebDavErrors. They
    /// are still separate members, so each can be changed without affecting the others.
    /// </summary>
    public string SyncErrorsHeader => "Errores";

    public string SyncOk => "OK";
    public string SyncErrorUpper => "ERROR";
    public string SyncDisconnectAlertTitle => "Desvincular sync";
    public string SyncSummarySuccess => "Sync completado exitosamente.";
    public string SyncSummaryPartialFailure => "Sync ejecutó acciones parcialmente, pero falló durante la ejecución. Se intentó persistir el estado.";
    public string SyncSummaryManifestPersistFailure => "Sync ejecutó acciones, pero falló al persistir manifiestos.";
    public string SyncSummaryFailed => "Sync fallido.";

    /// <summary>
    /// These strings are short reasons for the sync decisions shown under the actions list. ItemId
    /// is written as-is inside the Spanish text rather than translated.
    /// </summary>
    public string SyncActionConflictManual => "Archivo en conflicto; requiere resolución manual.";
    public string SyncActionLocalDeletedRemoteModified => "Local borrado vs Remoto modificado.";
    public string SyncActionLocalDeletePropagatesRemote => "Borrado local propaga a remoto.";
    public string SyncActionLocalDeletedRemoteMissing => "Local borrado, remoto inexistente.";
    public string SyncActionRemoteDeletedLocalModified => "Remoto borrado vs Local modificado.";
    public string SyncActionRemoteDeletePropagatesLocal => "Borrado remoto propaga a local.";
    public string SyncActionRemoteDeletedLocalMissing => "Remoto borrado, local inexistente.";
    public string SyncActionRemoteNameCollisionDifferentItemId => "Colisión de nombre remoto con distinto ItemId.";
    public string SyncActionNewRemoteFile => "Nuevo archivo remoto.";
    public string SyncActionLocalNameCollisionDifferentItemId => "Colisión de nombre local con distinto ItemId.";
    public string SyncActionNewLocalFile => "Nuevo archivo local.";
    public string SyncActionLocalRenameDetected => "Rename local detectado.";
    public string SyncActionRemoteRenameCollision => "Colisión de nombre en rename remoto.";
    public string SyncActionRemoteRenameDetected => "Rename remoto detectado.";
    public string SyncActionLocalRenameCollision => "Colisión de nombre en rename local.";
    public string SyncActionAmbiguousRenameLocalWins => "Rename ambiguo, prevalece local.";
    public string SyncActionHashMatchesStateUpdated => "Hash coincide. Actualización de estado.";
    public string SyncActionConcurrentModifications => "Modificaciones concurrentes.";
    public string SyncActionNameCollisionBeforeUpload => "Colisión de nombre antes de upload.";
    public string SyncActionLocalChangeDetected => "Cambio local detectado.";
    public string SyncActionNameCollisionBeforeDownload => "Colisión de nombre antes de download.";
    public string SyncActionRemoteChangeDetected => "Cambio remoto detectado.";

    public string HomeNotesCount => "Notas";
    public string HomeEncryptedCount => "Notas cifradas";
    public string HomePrivacyPolicy => "Política de privacidad";
    public string HomePrivacyPolicyUrl => "https://notes.example/politica-de-privacidad/";

    public string FormatH1 => "H1";
    public string FormatNoteLink => "Nota";
    /// <summary>
    /// The undo and redo buttons use arrow symbols as captions. Their spoken-word status messages
    /// are the separate EditorUndoStatus and EditorRedoStatus members further down.
    /// </summary>
    public string EditorUndo => "↶";
    public string EditorRedo => "↷";
    public string EditorCodeBlockButton => "Código";
    public string EditorPlaceholder => "Escribe tu nota aquí...";
    public string EditorReady => "Listo";
    public string EditorEditing => "Editando...";
    public string EditorUndoStatus => "Deshacer";
    public string EditorRedoStatus => "Rehacer";
    public string EditorNoteLoaded => "Nota cargada";
    public string EditorEncryptedNoteLoaded => "Nota cifrada cargada";
    /// <summary>
    /// This message says the unsaved changes stay in the editor. It only describes that state; the
    /// string itself does not keep or discard anything.
    /// </summary>
    public string EditorWorkingFolderUnavailable => "La carpeta de trabajo ya no está disponible. Tus cambios siguen abiertos en el editor, pero no se puede guardar hasta volver a seleccionar una carpeta válida.";
    /// <summary>
    /// Both the load and save failure templates take one argument, {0}, placed after a colon and
    /// space. For example, formatting the save template with disk full gives "Guardado fallido:
    /// disk full".
    /// </summary>
    public string EditorLoadFailed => "Fallo al cargar la nota: {0}";
    public string EditorSaveFailed => "Guardado fallido: {0}";
    public string EditorNoNotesAvailable => "No hay otras notas disponibles para enlazar.";
    public string EditorNoteLinkSheetTitle => "Enlazar nota";
    /// <summary>
    /// The name of the linked note is inserted at {0}, after the colon and space.
    /// </summary>
    public string EditorNoteLinkInserted => "Enlace insertado: {0}";
    public string EditorNoImagesAvailable => "Esta nota o bóveda no tiene imágenes disponibles todavía.";
    public string EditorExistingImageSheetTitle => "Insertar imagen existente";
    /// <summary>
    /// The inserted, imported and failed image messages all take a single {0} after the colon. The
    /// imported and inserted messages differ only in their leading verb.
    /// </summary>
    public string EditorImageInserted => "Imagen insertada: {0}";
    public string EditorImageImported => "Imagen importada: {0}";
    public string EditorImageInsertFailed => "No se pudo insertar la imagen: {0}";
    public string EditorImagePasswordMissing => "No hay contraseña para cifrar la imagen.";
    /// <summary>
    /// The header and cell sample words contain no placeholders. They can be changed freely without
    /// affecting any format arguments.
    /// </summary>
    public string EditorTableHeaderSample => "Encabezado";
    public string EditorTableCellSample => "Celda";
}
