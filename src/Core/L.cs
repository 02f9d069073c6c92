/*
 * Turns one embedded table of keyed texts into two lookup dictionaries, then answers text requests
 * in the current interface language. The static constructor splits the table once, before any
 * member is first used. It fills a French and an Arabic dictionary that share the same keys, and
 * nothing writes to them afterwards. The current language is the only state that changes:
 * SetLanguage sets it, IsRtl and Flow derive the layout direction from it, and T reads it on every
 * call to choose a dictionary. The formatting overload of T runs the same lookup, then puts its
 * arguments into the placeholders of the text it found.
 */
using System.Collections.Generic;

namespace ObdeTec.Core
{
    /// <summary>Interface en français ou en arabe.</summary>
    public static class L
    {
        /// <summary>
        /// The current language code is always either "fr" or "ar", because the setter is private
        /// and SetLanguage maps every other input to "fr". It starts as "fr", so texts requested
        /// before any SetLanguage call come back in French. No event is raised when it changes.
        /// Texts and IsRtl or Flow values that callers have already read stay as they were; only
        /// later calls to T, IsRtl or Flow see the new language. The comparison with "ar" in this
        /// class is exact and case-sensitive, which is why SetLanguage normalizes the value before
        /// storing it.
        /// </summary>
        public static string Lang { get; private set; } = "fr";
        /// <summary>
        /// True only while the language is Arabic. T also uses this flag to pick the Arabic
        /// dictionary, so right-to-left layout and Arabic text always switch together. This class
        /// offers no way to get Arabic text with a left-to-right layout, or French text with a
        /// right-to-left one. The value is computed on each read rather than stored, so it can
        /// never disagree with Lang.
        /// </summary>
        public static bool IsRtl => Lang == "ar";
        /// <summary>
        /// The WPF direction value for windows and controls, derived from IsRtl on every read:
        /// Arabic gives RightToLeft and French gives LeftToRight. It is a plain static property
        /// with no change notification, so a value copied into a window or control keeps the old
        /// direction after SetLanguage. An element only takes a new direction when its
        /// FlowDirection is set again from this property. In WPF, child elements inherit
        /// FlowDirection from their parent unless they set their own, so setting it on a window
        /// normally covers that window's content.
        /// </summary>
        public static System.Windows.FlowDirection Flow =>
            IsRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

        // clé | français | arabe
        private const string Strings =
@"
App.Exit|Quitter l'application|الخروج من التطبيق
App.ExitConfirm|Voulez-vous vraiment quitter l'application ?|هل تريد فعلاً الخروج من التطبيق؟
App.Menu|Menu|القائمة
App.Restart|Redémarrer l'application|إعادة تشغيل التطبيق
App.SignOut|Déconnexion|تسجيل الخروج
App.TurnOff|Éteindre l'ordinateur|إطفاء الحاسوب
Backup.Auto|Sauvegarde automatique quotidienne|نسخ احتياطي تلقائي يومي
Backup.Folder|Dossier des sauvegardes|مجلد النسخ الاحتياطية
Backup.Keep|Nombre de sauvegardes à conserver|عدد النسخ المحتفظ بها
Btn.Cancel|Annuler|إلغاء
Btn.Close|Fermer|إغلاق
Btn.Delete|Supprimer|حذف
Btn.Edit|Modifier|تعديل
Btn.Export|Exporter (Excel)|تصدير (Excel)
Btn.Import|Importer|استيراد
Btn.New|Nouveau|جديد
Btn.No|Non|لا
Btn.Ok|OK|موافق
Btn.Print|Imprimer|طباعة
Btn.Refresh|Actualiser|تحديث
Btn.Save|Enregistrer|حفظ
Btn.SaveAndPrint|Enregistrer et imprimer|حفظ وطباعة
Btn.SavePdf|Enregistrer en PDF|حفظ PDF
Btn.Search|Rechercher|بحث
Btn.Yes|Oui|نعم
Cash.Amount|Montant|المبلغ
Cash.Description|Description|الوصف
Cash.In|Entrée d'espèces|إدخال نقود
Cash.Out|Sortie d'espèces|إخراج نقود
Cash.Saved|Mouvement de caisse enregistré|تم تسجيل حركة الصندوق
Cash.Starting|Fond de caisse|رصيد بداية الصندوق
Comments.Items|Commentaires d'articles|ملاحظات المنتجات
Comments.Orders|Notes de commande|ملاحظات الطلبات
Common.All|Tous|الكل
Common.Back|Retour|رجوع
Common.ChooseDate|Choisir une date|اختر تاريخاً
Common.Code|Code|الرمز
Common.Color|Couleur|اللون
Common.Confirm|Confirmation|تأكيد
Common.Count|Nombre|العدد
Common.Default|Par défaut|افتراضي
Common.DeleteConfirm|Voulez-vous vraiment supprimer « {0} » ?|هل تريد فعلاً حذف « {0} »؟
Common.DeleteError|Impossible de supprimer cet élément.|تعذر حذف هذا العنصر.
Common.Description|Description|الوصف
Common.Enabled|Actif|مفعل
Common.Error|Erreur|خطأ
Common.Exported|Fichier exporté|تم تصدير الملف
Common.Image|Image|الصورة
Common.Imported|{0} élément(s) importé(s)|تم استيراد {0} عنصر
Common.InUse|Cet élément est utilisé et ne peut pas être supprimé. Désactivez-le à la place.|هذا العنصر مستعمل ولا يمكن حذفه. قم بتعطيله بدلاً من ذلك.
Common.InvalidNumber|Valeur invalide. Veuillez saisir un nombre valide.|قيمة غير صحيحة. المرجو إدخال رقم صحيح.
Common.Name|Nom|الاسم
Common.Order|Ordre|الترتيب
Common.Required|Le champ « {0} » est obligatoire.|الحقل « {0} » إجباري.
Common.Saved|Enregistré|تم الحفظ
Common.Skip|Passer|تخطي
Common.Time|Heure|الساعة
Common.Warning|Attention|تنبيه
Company.Address|Adresse|العنوان
Company.Bank|Banque|البنك
Company.BankAccount|RIB / Compte bancaire|الحساب البنكي (RIB)
Company.City|Ville|المدينة
Company.Email|Email|البريد الإلكتروني
Company.Logo|Logo|الشعار
Company.Name|Nom de la société|اسم الشركة
Company.Patente|Patente|الرسم المهني (Patente)
Company.Phone|Téléphone|الهاتف
Company.PostalCode|Code postal|الرمز البريدي
Company.RC|Registre de commerce (RC)|السجل التجاري
Company.TaxNumber|Identifiant fiscal (IF)|التعريف الضريبي
Company.Website|Site web|الموقع الإلكتروني
Credit.Collect|Encaisser|تحصيل
Credit.Collected|Paiement encaissé|تم تحصيل الدفعة
Credit.Outstanding|Total à encaisser|المجموع المتبقي للتحصيل
Credit.Receipt|REÇU DE PAIEMENT|وصل أداء
Credit.Invoices|Factures non payées|الفواتير غير المؤداة
Credit.Statement|Relevé du client (détail des paiements)|كشف حساب الزبون (تفاصيل الأداءات)
Credit.PrintStatement|Imprimer le relevé|طباعة الكشف
Credit.ChooseCustomer|Choisissez un client pour voir le détail : chaque crédit et chaque versement avec le jour et l'heure.|اختر زبونا لرؤية التفاصيل: كل دين وكل دفعة باليوم والساعة.
Credit.Sale|Vente à crédit {0}|بيع بالدين {0}
Credit.Payment|Versement {0}|دفعة {0}
Credit.Debit|Crédit|دين
Credit.Paid|Versé|مدفوع
Credit.Balance|Reste|الباقي
Credit.Operation|Opération|العملية
Credit.Remaining|Reste à payer|الباقي للأداء
Credit.Return|Retour {0} (articles de {1})|إرجاع {0} (سلعة من {1})
Customer.Address|Adresse|العنوان
Customer.City|Ville|المدينة
Customer.Clear|Retirer le client|إزالة الزبون
Customer.Code|Code|الرمز
Customer.Country|Pays|البلد
Customer.Customers|Clients|الزبناء
Customer.Discount|Remise|التخفيض
Customer.DueDays|Délai de paiement (jours)|أجل الأداء (أيام)
Customer.Email|Email|البريد الإلكتروني
Customer.IsCustomer|Client|زبون
Customer.IsSupplier|Fournisseur|مورد
Customer.LoyaltyCard|Carte fidélité|بطاقة الوفاء
Customer.Name|Nom|الاسم
Customer.New|Nouveau client|زبون جديد
Customer.Notes|Notes|ملاحظات
Customer.Phone|Téléphone|الهاتف
Customer.PostalCode|Code postal|الرمز البريدي
Customer.Select|Sélectionner un client|اختيار زبون
Customer.Statement|Relevé de compte|كشف الحساب
Customer.Suppliers|Fournisseurs|الموردون
Customer.TaxExempt|Exonéré de TVA|معفى من الضريبة
Customer.TaxNumber|Identifiant fiscal|التعريف الضريبي
Dash.AvgBasket|Panier moyen|متوسط السلة
Dash.HourlySales|Ventes moyennes par heure|متوسط المبيعات حسب الساعة
Dash.Last30|Classements basés sur les 30 derniers jours.|التصنيفات مبنية على آخر 30 يوماً.
Dash.LastMonth|Mois dernier|الشهر الماضي
Dash.MonthlySales|Ventes mensuelles|المبيعات الشهرية
Dash.NoData|Aucune donnée|لا توجد بيانات
Dash.Receipts|Tickets aujourd'hui|تذاكر اليوم
Dash.ThisMonth|Ce mois|هذا الشهر
Dash.Today|Ventes aujourd'hui|مبيعات اليوم
Dash.TopCustomers|Meilleurs clients|أفضل الزبناء
Dash.TopGroups|Meilleures familles|أفضل المجموعات
Dash.TopProducts|Meilleurs produits|أفضل المنتجات
Dash.Yesterday|Hier|أمس
Database.Backup|Sauvegarder la base de données|نسخ احتياطي لقاعدة البيانات
Database.BackupDone|Sauvegarde terminée avec succès.|تم النسخ الاحتياطي بنجاح.
Database.Location|Emplacement|المكان
Database.OpenFolder|Ouvrir le dossier des données|فتح مجلد البيانات
Database.Reset|Réinitialisation|إعادة التهيئة
Database.ResetAll|Tout supprimer (documents, produits, clients)|حذف كل شيء (الوثائق، المنتجات، الزبناء)
Database.ResetDocuments|Supprimer les ventes et documents|حذف المبيعات والوثائق
Database.ResetDone|Réinitialisation terminée. Une sauvegarde a été créée avant.|تمت إعادة التهيئة. تم إنشاء نسخة احتياطية قبلها.
Database.ResetInfo|Attention : opération irréversible. Une sauvegarde automatique est faite avant.|تنبيه: عملية لا رجعة فيها. يتم إنشاء نسخة احتياطية تلقائياً قبلها.
Database.ResetAllConfirm|Supprimer TOUTES les données (produits, clients, documents) ?|حذف جميع البيانات (المنتجات، الزبناء، الوثائق)؟
Database.ResetDocumentsConfirm|Supprimer toutes les ventes, documents et mouvements de stock ?|حذف جميع المبيعات والوثائق وحركات المخزون؟
Database.Restore|Restaurer une sauvegarde|استرجاع نسخة احتياطية
Database.RestoreConfirm|Les données actuelles seront remplacées par la sauvegarde. Continuer ?|سيتم استبدال البيانات الحالية بالنسخة الاحتياطية. متابعة؟
Database.RestoreDone|Restauration terminée. L'application va redémarrer.|تم الاسترجاع. سيعاد تشغيل التطبيق.
Database.TypeConfirm|Tapez RESET pour confirmer|اكتب RESET للتأكيد
Discount.Cart|Remise sur le panier|تخفيض على السلة
Discount.Clear|Supprimer les remises|حذف التخفيضات
Discount.Fixed|Montant fixe|مبلغ ثابت
Discount.GreaterThanTotal|La remise ne peut pas dépasser le total.|لا يمكن أن يتجاوز التخفيض المجموع.
Discount.Item|Remise sur l'article|تخفيض على المنتج
Discount.Percent|Pourcentage (%)|نسبة مئوية (%)
Discount.Target|Appliquer à|تطبيق على
Discount.TooHigh|Remise maximale autorisée : {0}%|الحد الأقصى للتخفيض المسموح به: {0}%
Discount.Type|Type de remise|نوع التخفيض
Discount.Value|Valeur|القيمة
Display.AutoStart|Ouvrir l'afficheur client au démarrage|فتح شاشة الزبون عند التشغيل
Display.Thanks|Merci de votre visite !|شكراً لزيارتكم!
Display.ThanksText|Message de remerciement|رسالة الشكر
Display.Welcome|Bienvenue !|مرحباً بكم!
Display.WelcomeText|Message d'accueil|رسالة الترحيب
Doc.InventoryCount|Inventaire|جرد
Doc.LossAndDamage|Pertes et casse|خسائر وتلف
Doc.Proforma|Facture proforma|فاتورة شكلية
Doc.Purchase|Achat|شراء
Doc.Refund|Retour client|إرجاع زبون
Doc.Sales|Vente|بيع
Doc.StockReturn|Retour fournisseur|إرجاع للمورد
Document.AlreadyInList|Déjà dans la liste : {0}. La quantité saisie sera ajoutée.|موجود في اللائحة: {0}. ستضاف الكمية المدخلة.
Document.ChooseSupplier|Choisir le fournisseur|اختيار المورد
Document.NoSupplierOption|Sans fournisseur|بدون مورد
Document.NewSupplier|Nouveau fournisseur|مورد جديد
Document.MatchQty|Qté article|كمية المنتج
Document.MatchTotal|Montant article|مبلغ المنتج
Document.ProductSummary|« {0} » : quantité totale {1} — montant {2}|« {0} »: الكمية الإجمالية {1} — المبلغ {2}
Document.ProductPurchased|dont achats : {0}|منها مشتريات: {0}
Document.AddItem|Ajouter|إضافة
Document.AddPayment|Paiement|أداء
Document.Browse|Parcourir...|تصفح...
Document.CartDiscount|Remise globale|تخفيض إجمالي
Document.Convert|Convertir en...|تحويل إلى...
Document.Counted|Compté|المحسوب
Document.Date|Date|التاريخ
Document.DeleteClosed|Certains documents sont inclus dans un rapport Z clôturé. Supprimer quand même ?|بعض الوثائق مدرجة في تقرير Z مغلق. الحذف رغم ذلك؟
Document.DeleteAll|Supprimer tout|حذف الكل
Document.DeleteAllConfirm|Supprimer les {0} documents affichés (total {1}, du {2} au {3}) ? Le stock de ces documents sera annulé. Une sauvegarde est faite avant.|حذف {0} وثيقة الظاهرين (المجموع {1}، من {2} إلى {3})؟ الستوك ديال هاد الوثائق غيرجع. كتدار نسخة احتياطية قبل.
Document.DeletedAll|{0} documents supprimés.|تمسحو {0} وثيقة.
Document.DeleteConfirm|Supprimer {0} document(s) ? Le stock sera ajusté.|حذف {0} وثيقة؟ سيتم تعديل المخزون.
Document.Difference|Écart (quantité)|الفرق (الكمية)
Document.DifferenceValue|Écart (valeur)|الفرق (القيمة)
Document.DueDate|Échéance|تاريخ الاستحقاق
Document.Expected|Attendu|المتوقع
Document.Expiration|Date d'expiration|تاريخ الانتهاء
Document.ExternalNumber|N° externe / Réf.|رقم خارجي / مرجع
Document.InternalNote|Note interne|ملاحظة داخلية
Document.Lines|Lignes|الأسطر
Document.LoadAllProducts|Charger tous les produits|تحميل جميع المنتجات
Document.MarkPaid|Marquer payé|تحديد كمؤدى
Document.NoItems|Ajoutez au moins un article.|أضف منتجاً واحداً على الأقل.
Document.NoSupplier|Aucun fournisseur sélectionné. Continuer ?|لم يتم اختيار مورد. متابعة؟
Document.Note|Note (imprimée)|ملاحظة (مطبوعة)
Document.Number|Numéro|الرقم
Document.Paid|Payé|مؤدى
Document.PaidAmount|Payé|المؤدى
Document.Partner|Client / Fournisseur|الزبون / المورد
Document.Payments|Paiements|الأداءات
Document.PriceBeforeTax|Prix HT|الثمن دون ضريبة
Document.SearchProduct|Code-barres, code ou nom :|الباركود، الرمز أو الاسم:
Document.SelectProduct|Sélectionner un produit|اختيار منتج
Document.Supplier|Fournisseur|المورد
Document.Type|Type|النوع
Document.UnitCost|Prix d'achat HT|ثمن الشراء دون ضريبة
Document.Unpaid|Non payé|غير مؤدى
Email.CopySelf|M'envoyer une copie|إرسال نسخة لي
Email.Error|Erreur lors de l'envoi de l'email.|خطأ أثناء إرسال البريد.
Email.From|Adresse expéditeur|عنوان المرسل
Email.Host|Serveur SMTP|خادم SMTP
Email.NotConfigured|L'email n'est pas configuré. Allez dans Paramètres > Email.|البريد غير مهيأ. اذهب إلى الإعدادات > البريد.
Email.Password|Mot de passe|كلمة المرور
Email.Port|Port|المنفذ
Email.ReceiptSubject|Votre ticket {0}|تذكرتك {0}
Email.Sent|Email envoyé à {0}|تم إرسال البريد إلى {0}
Email.Test|Envoyer un email de test|إرسال بريد تجريبي
Email.User|Utilisateur|المستخدم
Email.NoPassword|Le mot de passe est vide. Pour Gmail, créez un « mot de passe d'application » (myaccount.google.com › Sécurité › Mots de passe des applications) et collez-le dans « Mot de passe ».|كلمة المرور خاوية. فـ Gmail، صاوب « mot de passe d'application » (myaccount.google.com › Sécurité › Mots de passe des applications) ولصقو فـ « Mot de passe ».
Email.BadPassword|Gmail refuse le mot de passe : utilisez un « mot de passe d'application » de 16 lettres, pas le mot de passe normal du compte.|Gmail ما قبلش كلمة المرور: استعمل « mot de passe d'application » ديال 16 حرف، ماشي كلمة المرور العادية.
Email.ZReportTo|Envoyer le rapport Z à (email)|إرسال تقرير Z إلى (بريد)
EndOfDay.Auth|Mot de passe requis pour la clôture|كلمة المرور مطلوبة للإغلاق
EndOfDay.CashedOut|{0} : encaissement clôturé.|{0}: تم إغلاق الصندوق.
EndOfDay.CashOutConfirm|Clôturer l'encaissement de {0} ?|إغلاق صندوق {0}؟
EndOfDay.CloseConfirm|Clôturer la journée et imprimer le rapport Z ? Cette opération est définitive.|إغلاق اليوم وطباعة تقرير Z؟ هذه العملية نهائية.
EndOfDay.Closed|Caisse clôturée avec succès.|تم إغلاق الصندوق بنجاح.
EndOfDay.CloseRegister|Clôturer la caisse (Z)|إغلاق الصندوق (Z)
EndOfDay.History|Historique des rapports Z|سجل تقارير Z
EndOfDay.Nothing|Aucune transaction à clôturer.|لا توجد معاملات للإغلاق.
EndOfDay.OpenOrders|Il y a des ventes ouvertes. Elles doivent être payées ou annulées avant la clôture.|هناك مبيعات مفتوحة. يجب أداؤها أو إلغاؤها قبل الإغلاق.
EndOfDay.UserCashOut|Clôture utilisateur|إغلاق المستخدم
EndOfDay.UserReport|Rapport utilisateur|تقرير المستخدم
EndOfDay.XReport|Rapport X (en cours)|تقرير X (الجاري)
EndOfDay.ZReport|RAPPORT Z|تقرير Z
Floor.AddPlan|Nouvelle salle|قاعة جديدة
Floor.AddTable|Ajouter une table|إضافة طاولة
Floor.Bigger|Agrandir|تكبير
Floor.DeletePlan|Supprimer la salle|حذف القاعة
Floor.DeleteTable|Supprimer la table|حذف الطاولة
Floor.DesignInfo|Glissez les tables pour les déplacer.|اسحب الطاولات لتحريكها.
Floor.RenamePlan|Renommer la salle|إعادة تسمية القاعة
Floor.RenameTable|Renommer|إعادة التسمية
Floor.Shape|Ronde / carrée|دائرية / مربعة
Floor.Smaller|Réduire|تصغير
History.ChangeCustomer|Changer le client|تغيير الزبون
History.Count|Documents|الوثائق
History.Status|État|الحالة
History.StatusPaid|✔ Payé|✔ مؤدى
History.StatusCredit|● Crédit|● دين
History.StatusReturn|↺ Retour|↺ إرجاع
History.CreditTotal|Crédit non payé|الدين غير المؤدى
History.Email|Email|بريد
History.Edit|Modifier la vente|تعديل البيع
History.EditOnlySales|Seules les ventes peuvent être modifiées.|يمكن تعديل المبيعات فقط.
History.EditRefunded|Cette vente a déjà un retour : elle ne peut plus être modifiée.|هذا البيع فيه إرجاع: لا يمكن تعديله.
History.EditClosed|Cette vente est déjà dans une clôture (rapport Z). La modifier quand même ?|هذا البيع داخل في إغلاق (تقرير Z). تعديله رغم ذلك؟
History.Edited|Vente modifiée|تم تعديل البيع
History.PrintNew|Imprimer le nouveau ticket ?|طباعة التذكرة الجديدة؟
History.EditMore|Vente modifiée. Le client doit payer en plus : {0}|تم تعديل البيع. الزبون خاصو يزيد يخلص: {0}
History.EditLess|Vente modifiée. Rendre au client : {0}|تم تعديل البيع. رد للزبون: {0}
History.Invoice|Facture A4|فاتورة A4
History.Preview|Aperçu|معاينة
History.Reprint|Réimprimer le ticket|إعادة طباعة التذكرة
Image.Clear|Supprimer l'image|حذف الصورة
Image.Invalid|Image illisible. Essayez une autre photo.|صورة غير صالحة. جرب صورة أخرى.
Image.TooBig|Image trop grande.|الصورة كبيرة جداً.
Image.Select|Choisir une image|اختيار صورة
Import.Done|Import terminé : {0} ajouté(s), {1} mis à jour.|تم الاستيراد: {0} مضاف، {1} محدث.
Import.Empty|Le fichier est vide.|الملف فارغ.
Import.NoName|Colonne « Name » ou « Nom » introuvable.|العمود « Name » أو « Nom » غير موجود.
Import.UpdateExisting|Mettre à jour les produits existants (même code) ?|تحديث المنتجات الموجودة (نفس الرمز)؟
Key.ChangePrice|Changer le prix d'un article|تغيير ثمن منتج
Key.ClosingDay|Clôture de journée|إغلاق اليوم
Key.CreditPayments|Paiements à crédit|الأداءات بالدين
Key.EditSale|Modifier une vente terminée (historique des ventes)|تعديل بيع منتهي (سجل المبيعات)
Key.DeleteDocument|Supprimer des documents|حذف الوثائق
Key.DesignFloorPlans|Configurer les salles|تصميم القاعات
Key.Discount|Appliquer des remises|تطبيق التخفيضات
Key.LockSale|Verrouiller une vente|قفل البيع
Key.Management|Accès à la gestion|الولوج إلى الإدارة
Key.OpenOrders|Voir toutes les ventes ouvertes|رؤية جميع المبيعات المفتوحة
Key.OutstandingBalance|Solde impayé|الرصيد غير المؤدى
Key.Refund|Retours / remboursements|الإرجاع / الاسترداد
Key.ReprintReceipt|Réimprimer un ticket|إعادة طباعة تذكرة
Key.SalesHistory|Historique des ventes|سجل المبيعات
Key.Settings|Accès aux paramètres|الولوج إلى الإعدادات
Key.SplitOrder|Transférer / diviser une commande|تحويل / تقسيم طلب
Key.StartingCash|Entrées / sorties de caisse|إدخال / إخراج النقود
Key.TaxOverride|Modifier les taxes|تعديل الضرائب
Key.UnlockSale|Déverrouiller une vente|فتح البيع المقفل
Key.UserProfile|Profil utilisateur|ملف المستخدم
Key.VoidItem|Annuler un article|إلغاء منتج
Key.VoidOrder|Annuler une commande|إلغاء طلب
Login.Button|CONNEXION|دخول
Login.Error|Mot de passe incorrect. Réessayez.|كلمة المرور غير صحيحة. حاول مجدداً.
Login.Info|Saisissez votre mot de passe|أدخل كلمة المرور
Login.Language|Langue|اللغة
Login.Title|Connexion utilisateur|دخول المستخدم
Loyalty.AmountPerPoint|Montant d'achat pour 1 point|مبلغ الشراء مقابل نقطة واحدة
Loyalty.Enabled|Activer le programme de fidélité|تفعيل برنامج الوفاء
Loyalty.Info|Les clients gagnent des points à chaque achat et peuvent payer avec leurs points.|يربح الزبناء نقاطاً مع كل عملية شراء ويمكنهم الأداء بها.
Loyalty.NotEnough|Points de fidélité insuffisants.|نقاط الوفاء غير كافية.
Loyalty.Points|Points fidélité|نقاط الوفاء
Loyalty.PointValue|Valeur d'un point|قيمة النقطة
Menu.About|OBDETEC — Logiciel de point de vente.\nVersion 1.0|OBDETEC — برنامج نقطة البيع.\nالإصدار 1.0
Menu.CashInOut|Entrées / sorties|إدخال / إخراج النقود
Menu.CreditPayments|Paiements à crédit|الأداءات بالدين
Menu.CustomerDisplay|Afficheur client|شاشة الزبون
Menu.EndOfDay|Fin de journée|نهاية اليوم
Menu.Feedback|À propos|حول البرنامج
Menu.FloorPlans|Plan de salle|تصميم القاعات
Menu.Management|Gestion|الإدارة
Menu.ManagementAuth|Mot de passe requis pour la gestion|كلمة المرور مطلوبة للإدارة
Menu.Profile|Mon profil|ملفي الشخصي
Menu.SalesHistory|Historique des ventes|سجل المبيعات
Menu.SalesHistoryAuth|Mot de passe requis pour l'historique|كلمة المرور مطلوبة للسجل
Menu.Settings|Paramètres|الإعدادات
Menu.SettingsAuth|Mot de passe requis pour les paramètres|كلمة المرور مطلوبة للإعدادات
Mgmt.Comments|Commentaires|الملاحظات
Mgmt.Company|Ma société|شركتي
Mgmt.Countries|Pays|البلدان
Mgmt.Customers|Clients & fournisseurs|الزبناء والموردون
Mgmt.Dashboard|Tableau de bord|لوحة القيادة
Mgmt.Database|Base de données|قاعدة البيانات
Mgmt.Documents|Documents|الوثائق
Mgmt.Loyalty|Carte fidélité|بطاقة الوفاء
Mgmt.PaymentTypes|Modes de paiement|طرق الأداء
Mgmt.PriceLists|Listes de prix|لوائح الأثمنة
Mgmt.Products|Produits|المنتجات
Mgmt.Promotions|Promotions|العروض
Mgmt.Reports|Rapports|التقارير
Mgmt.Security|Sécurité|الأمان
Mgmt.Stock|Stock|المخزون
Mgmt.Taxes|Taxes (TVA)|الضرائب
Mgmt.Users|Utilisateurs|المستخدمون
Mgmt.VoidReasons|Motifs d'annulation|أسباب الإلغاء
Onboarding.Next|Suivant|التالي
Onboarding.NewCode|Créez votre code d'accès|دير الكود ديالك
Onboarding.ConfirmCode|Retapez le code pour confirmer|عاود كتب الكود باش تأكد
Onboarding.CodeInfo|Ce code ouvre OBDETEC (sur ce PC et sur les autres PC de la caisse). 4 chiffres ou plus. Gardez-le bien.|هاد الكود كيحل OBDETEC (فهاد البيسي وفالبيسيات الأخرين). 4 أرقام ولا كثر. حفظو مزيان.
Onboarding.CodeShort|Le code doit avoir au moins 4 chiffres.|الكود خاصو 4 أرقام على الأقل.
Onboarding.CodeMismatch|Les deux codes ne sont pas pareils. Recommencez.|الكودين ماشي بحال بحال. عاود من الأول.
Onboarding.CodeCreated|Votre code est créé. Utilisez-le pour vous connecter.|الكود ديالك تصاوب. دخل بيه.
Onboarding.Admin|Administrateur|المسؤول
Onboarding.CompanyRequired|Le nom de la société est obligatoire.|اسم الشركة إجباري.
Onboarding.Info|Bienvenue dans OBDETEC ! Entrez les informations de votre magasin, puis créez votre code d'accès.|مرحبا بك في OBDETEC! دخل المعلومات ديال المحل ديالك، ومن بعد دير الكود ديالك.
Onboarding.SampleData|Créer des produits de démonstration|إنشاء منتجات تجريبية
Onboarding.Start|Commencer|ابدأ
Onboarding.Title|Configuration initiale|الإعداد الأولي
Order.AddNote|Ajouter une note prédéfinie ?|إضافة ملاحظة محددة مسبقاً؟
Order.AgeRestriction|Produit réservé aux plus de {0} ans.\nLe client doit être né le {1} ou avant.\nConfirmer ?|منتج مخصص لمن يتجاوز {0} سنة.\nيجب أن يكون الزبون مولوداً في {1} أو قبله.\nتأكيد؟
Order.AllProducts|Tous les produits|جميع المنتجات
Order.CashDrawer|Tiroir-caisse|درج النقود
Order.ChangePriceAuth|Mot de passe requis pour changer le prix|كلمة المرور مطلوبة لتغيير الثمن
Order.Comment|Commentaire|ملاحظة
Order.CommentWrite|Écrire un commentaire...|كتابة ملاحظة...
Order.Customer|Client|الزبون
Order.Delete|Supprimer|حذف
Order.Discount|Remise|تخفيض
Order.DiscountAuth|Mot de passe requis pour les remises|كلمة المرور مطلوبة للتخفيضات
Order.EstimateShort|Addition|الحساب
Order.Refreshed|Produits et photos actualisés|تم تحديث المنتجات والصور
Order.Page|Page|صفحة
Order.NoProducts|Aucun produit disponible|لا توجد منتجات
Order.NoProductsInfo|Ajoutez des produits dans Gestion › Produits pour commencer à vendre.|أضف منتجات من الإدارة › المنتجات لبدء البيع.
Search.All|Tous les champs|جميع الحقول
Search.Barcode|Code-barres|الباركود
Search.Code|Code produit|رمز المنتج
Search.Name|Nom du produit|اسم المنتج
Order.Empty|Aucun article|لا توجد منتجات
Order.EmptyInfo|Scannez un code-barres, tapez un code ou cherchez par nom (F3), ou touchez un produit.|امسح الباركود، أدخل رمزاً أو ابحث بالاسم (F3)، أو اضغط على منتج.
Order.Estimate|Imprimer l'addition|طباعة الفاتورة المؤقتة
Order.ItemConfirmed|Cet article est déjà envoyé en cuisine et ne peut pas être modifié.|تم إرسال هذا المنتج إلى المطبخ ولا يمكن تعديله.
Order.Lock|Verrouiller|قفل
Order.LockAuth|Mot de passe requis pour verrouiller|كلمة المرور مطلوبة للقفل
Order.Locked|VERROUILLÉE|مقفل
Order.LockedInfo|Cette vente est verrouillée. Déverrouillez-la pour la modifier.|هذا البيع مقفل. افتحه لتعديله.
Order.Name|Nommer / note|تسمية / ملاحظة
Order.NameInfo|Nom du client ou référence de la commande|اسم الزبون أو مرجع الطلب
Order.NegativeTotal|Le total ne peut pas être négatif.|لا يمكن أن يكون المجموع سالباً.
Order.New|Nouvelle vente|بيع جديد
Order.NewSale|Nouvelle vente|بيع جديد
Order.NoCustomer|Aucun client|بدون زبون
Order.NoItems|Aucun article dans la vente|لا توجد منتجات في البيع
Order.NoOpenSales|Aucune vente ouverte|لا توجد مبيعات مفتوحة
Order.Categories|Catégories|الفئات
Order.ArticleCount|{0} articles|{0} منتج
Order.NoStockBlocked|Vente impossible : « {0} » n'a pas de stock (disponible : {1}). Entrez du stock d'abord (achat ou correction du stock).|البيع ممنوع: « {0} » ما فيهش الستوك (المتوفر: {1}). دخل الستوك أولا (شراء أو تصحيح المخزون).
Settings.CategoriesFirst|Afficher d'abord les catégories (toucher une catégorie pour voir ses articles)|عرض الفئات أولا (اضغط على الفئة لرؤية منتجاتها)
Settings.ShowStock|Afficher le stock sur chaque article|عرض المخزون فوق كل منتج
Settings.BlockNoStock|Interdire la vente sans stock (sauf les articles cochés « Peut être vendu sans stock »)|منع البيع بدون مخزون (إلا المنتجات المؤشر عليها « يمكن بيعه بدون مخزون »)
Order.NoStock|Stock insuffisant pour « {0} » (stock : {1}). Continuer ?|مخزون غير كافٍ لـ « {0} » (المخزون: {1}). متابعة؟
Order.NoTable|Sans table (comptoir)|بدون طاولة (الكونتوار)
Order.Note|Note|ملاحظة
Order.NotFound|Aucun résultat pour « {0} »|لا توجد نتائج لـ « {0} »
Order.Number|Commande|الطلب
Order.OpenSales|Ventes ouvertes|المبيعات المفتوحة
Order.OpenTotal|Total des ventes ouvertes|مجموع المبيعات المفتوحة
Order.Payment|PAIEMENT|الأداء
Order.Price|Prix|الثمن
Order.Quantity|Quantité|الكمية
Order.Refund|Retour|إرجاع
Order.RefundAuth|Mot de passe requis pour les retours|كلمة المرور مطلوبة للإرجاع
Order.Save|En attente|تعليق
Order.Saved|Vente n° {0} mise en attente|تم تعليق البيع رقم {0}
Order.SearchHint|Code-barres, code ou nom du produit (F3)|الباركود، الرمز أو اسم المنتج (F3)
Order.SearchResults|Résultats pour « {0} »|نتائج « {0} »
Order.Subtotal|Sous-total|المجموع الفرعي
Order.Table|Table|طاولة
Order.TableBusy|Cette table est occupée par un autre utilisateur.|هذه الطاولة مشغولة من طرف مستخدم آخر.
Order.Tables|Tables|الطاولات
Order.TakeOver|Reprendre la vente n° {0} d'un autre utilisateur ?|استلام البيع رقم {0} من مستخدم آخر؟
Order.Tax|TVA|الضريبة
Order.Total|Total|المجموع
Order.TotalBeforeTax|Total HT|المجموع دون ضريبة
Order.ToTransfer|À transférer|للتحويل
Order.Transfer|Transférer|تحويل
Order.TransferAll|Tout transférer|تحويل الكل
Order.TransferAuth|Mot de passe requis pour le transfert|كلمة المرور مطلوبة للتحويل
Order.TransferDone|Transfert terminé|تم التحويل
Order.TransferInfo|Numéro de commande ou nom de table de destination. Vide = nouvelle commande.|رقم الطلب أو اسم الطاولة الوجهة. فارغ = طلب جديد.
Order.TransferNoItems|Sélectionnez les quantités à transférer (double-clic sur une ligne).|اختر الكميات المراد تحويلها (نقر مزدوج على السطر).
Order.TransferTarget|Commande / table de destination|الطلب / الطاولة الوجهة
Order.UnlockAuth|Mot de passe requis pour déverrouiller|كلمة المرور مطلوبة لفتح القفل
Order.User|Utilisateur|المستخدم
Order.Void|Annuler la vente|إلغاء البيع
Order.VoidAuth|Mot de passe requis pour annuler la vente|كلمة المرور مطلوبة لإلغاء البيع
Order.VoidConfirm|Voulez-vous vraiment annuler cette vente ?|هل تريد فعلاً إلغاء هذا البيع؟
Order.Voided|Vente annulée|تم إلغاء البيع
Order.VoidItemAuth|Mot de passe requis pour supprimer l'article|كلمة المرور مطلوبة لحذف المنتج
Pack.InCartons|En cartons|بالكرطونات
Pack.CartonsShort|carton(s)|كرطونة
Pack.OnlyPieces|« {0} » : il ne reste plus de carton complet, seulement {1}. Vendez à la pièce.|« {0} »: ما بقاتش كرطونة كاملة، عندك غير {1} في الستوك. بيع بالحبة.
Pack.Enable|Vendu aussi par carton|كيتباع حتى بالكرطونة
Pack.PiecePrice|Prix de vente d'une pièce|ثمن بيع الحبة
Pack.SizeRequired|Entrez le nombre de pièces dans un carton (2 ou plus), ou décochez « Vendu aussi par carton ».|دخل عدد الحبات في الكرطونة (2 ولا كثر)، ولا حيد « كيتباع حتى بالكرطونة ».
Pack.BarcodeUsed|Le code-barres {0} est déjà utilisé (pièce ou autre article). Le carton doit avoir son propre code.|الكود بار {0} مستعمل من قبل (حبة ولا منتج آخر). الكرطونة خاصها كود ديالها.
Pack.EnterSize|Entrez le nombre de pièces dans le carton.|دخل شحال من حبة في الكرطونة.
Pack.SumCarton|Prix du carton|ثمن الكرطونة
Pack.SumPiece|Prix d'une pièce|ثمن الحبة
Pack.SumCost|Achat du carton|شرا الكرطونة
Pack.SumProfit|Bénéfice par carton|الربح فالكرطونة
Pack.ChangePrice|Changer le prix pour cette vente|بدل الثمن فهاد البيع
Pack.Title|Carton|الكرطونة
Pack.Carton|Carton|كرطونة
Pack.Piece|Pièce|حبة
Pack.Pieces|pièces|حبة
Pack.Size|Nombre de pièces dans le carton|شحال من حبة في الكرطونة
Pack.Price|Prix de vente du carton|ثمن بيع الكرطونة
Pack.Barcode|Code-barres du carton (si le carton a son code)|الكود بار ديال الكرطونة (إلا كان عندها كود)
Pack.Help|Exemple : carton de 10 pièces vendu 100 DH, la pièce 10 DH. Un seul stock en pièces : vendre 1 carton enlève 10 pièces. Sans code du carton, la caisse demande « pièce ou carton ».|مثال: كرطونة فيها 10 حبات كتباع ب 100 درهم، والحبة ب 10 دراهم. ستوك واحد بالحبات: بيع كرطونة كينقص 10 حبات. إلا ما كانش كود ديال الكرطونة، الكاسة كتسولك « حبة ولا كرطونة ».
Pack.LineComment|📦 {0} carton(s) × {1} pcs à {2}|📦 {0} كرطونة × {1} حبة ب {2}
Pack.CountCartons|Quantité et prix par carton de {0} pièces : le stock sera augmenté en pièces.|العدد والثمن بالكرطونة ديال {0} حبة: المخزون غيتزاد بالحبات.
Payment.AddSplit|Paiement partagé|أداء مقسم
Payment.Balance|Reste à payer|المتبقي
Payment.Change|Rendu monnaie|الباقي للزبون
Payment.CreditConfirm|Le reste ({0}) sera enregistré à crédit pour {1}. Continuer ?|سيتم تسجيل الباقي ({0}) كدين على {1}. متابعة؟
Payment.CustomerRequired|Le mode de paiement « {0} » nécessite un client.|طريقة الأداء « {0} » تتطلب اختيار زبون.
Payment.Email|Envoyer par email|إرسال بالبريد
Payment.EmailTo|Adresse email du destinataire|البريد الإلكتروني للمستلم
Payment.Exact|Montant exact|المبلغ بالضبط
Payment.Insufficient|Montant insuffisant. Sélectionnez un client pour une vente à crédit.|المبلغ غير كافٍ. اختر زبوناً للبيع بالدين.
Payment.Invoice|Facture A4|فاتورة A4
Payment.NoChangeAllowed|Ce mode de paiement n'accepte pas de rendu monnaie.|طريقة الأداء هذه لا تقبل إرجاع الباقي.
Payment.NoType|Sélectionnez un mode de paiement.|اختر طريقة الأداء.
Payment.Paid|Montant reçu|المبلغ المستلم
Payment.PayNoPrint|Valider sans ticket|تأكيد بدون تذكرة
Payment.PayPrint|Valider + ticket|تأكيد + تذكرة
Payment.Rounding|Arrondi|التقريب
Payment.Split|Paiements ajoutés|الأداءات المضافة
Payment.Title|Paiement|الأداء
Payment.ToPay|À payer|للأداء
Payment.Total|Total à payer|المجموع للأداء
Payment.Type|Mode de paiement|طريقة الأداء
Payment.Unpaid|Reste dû (crédit)|المتبقي (دين)
PaymentType.ChangeAllowed|Rendu monnaie autorisé|السماح بالباقي
PaymentType.CodeInfo|Code (CASH = espèces, utilisé pour l'arrondi)|الرمز (CASH = نقداً، يستعمل للتقريب)
PaymentType.CustomerRequired|Client obligatoire|الزبون إجباري
PaymentType.Fiscal|Fiscal|ضريبي
PaymentType.MarkAsPaid|Marque le document payé|يحدد الوثيقة كمؤداة
PaymentType.OpenDrawer|Ouvre le tiroir|يفتح الدرج
PaymentType.QuickPayment|Paiement rapide|أداء سريع
PaymentType.Shortcut|Raccourci clavier|اختصار لوحة المفاتيح
Period.From|Du|من
Period.LastMonth|Mois dernier|الشهر الماضي
Period.LastWeek|Semaine dernière|الأسبوع الماضي
Period.LastYear|Année dernière|السنة الماضية
Period.Preset|Période|الفترة
Period.ThisMonth|Ce mois|هذا الشهر
Period.ThisWeek|Cette semaine|هذا الأسبوع
Period.ThisYear|Cette année|هذه السنة
Period.To|Au|إلى
Period.Today|Aujourd'hui|اليوم
Period.Yesterday|Hier|أمس
PriceList.AddAllPercent|Tous les produits avec remise %|جميع المنتجات مع تخفيض %
PriceList.Normal|Prix normal|الثمن العادي
PriceList.PercentInfo|Remise en % appliquée à tous les produits|نسبة التخفيض المطبقة على جميع المنتجات
PriceList.Price|Prix liste|ثمن اللائحة
PriceList.Print|Imprimer la liste|طباعة اللائحة
Print.AmountInWords|Arrêtée la présente facture à la somme de|حددت هذه الفاتورة في مبلغ
Print.Copy|*** COPIE ***|*** نسخة ***
Print.Customer|Client|الزبون
Print.Date|Date|التاريخ
Print.DefaultFooter|Merci de votre visite !|شكراً لزيارتكم!
Print.Error|Erreur d'impression|خطأ في الطباعة
Print.Estimate|ADDITION|الحساب
Print.EstimateFooter|Ceci n'est pas un ticket de caisse.|هذه ليست تذكرة صندوق.
Print.Invoice|Facture|فاتورة
Print.Kitchen|BON CUISINE|طلب المطبخ
Print.NotConfigured|Imprimante de tickets non configurée. Allez dans Paramètres > Impression.|طابعة التذاكر غير مهيأة. اذهب إلى الإعدادات > الطباعة.
Print.Paper|Format :|الورقة:
Print.Ticket80|Ticket|تيكي
Print.MainFailed|Impossible d'imprimer sur le poste principal. Vérifiez qu'il est allumé avec OBDETEC ouvert et son imprimante de tickets choisie.|ما قدرش يطبع فالبيسي الرئيسي. شوف واش شاعل و OBDETEC محلول فيه والإمبريمانت ديال التيكيات مختارة.
Print.Number|N°|رقم
Print.Order|Commande|الطلب
Print.Printed|Imprimé le|طبع في
Print.PrinterNotFound|Imprimante « {0} » introuvable.|الطابعة « {0} » غير موجودة.
Print.Receipt|Ticket|تذكرة
Print.Service|Service|الخدمة
Print.User|Caissier|أمين الصندوق
Product.AllowNoStock|Peut être vendu sans stock|يمكن بيعه بدون مخزون
Product.NewGroup|Nouvelle famille|مجموعة جديدة
Product.EditGroup|Modifier la famille|تعديل المجموعة
Product.DeleteGroup|Supprimer la famille|حذف المجموعة
Product.NewProduct|Nouveau produit|منتج جديد
Product.EditProduct|Modifier le produit|تعديل المنتج
Product.DeleteProduct|Supprimer le produit|حذف المنتج
Product.ChooseGroup|Choisissez d'abord une famille dans la liste à gauche.|اختر مجموعة أولا من القائمة.
Product.AgeRestriction|Âge minimum (0 = aucun)|السن الأدنى (0 = بدون)
Product.AllProducts|Tous les produits|جميع المنتجات
Product.Barcode|Code-barres|الباركود
Product.BarcodeExists|Le code-barres {0} est déjà utilisé par « {1} ».|الباركود {0} مستعمل من طرف « {1} ».
Product.Barcodes|Codes-barres|الباركودات
Product.BeforeTax|HT|دون ضريبة
Product.Code|Code|الرمز
Product.CodeExists|Le code {0} existe déjà.|الرمز {0} موجود مسبقاً.
Product.Copy|Dupliquer|نسخ
Product.Cost|Prix d'achat|ثمن الشراء
Product.DefaultQuantity|Quantité par défaut|الكمية الافتراضية
Product.DeleteGroupConfirm|Supprimer la famille « {0} » ? Les produits seront conservés sans famille.|حذف المجموعة « {0} »؟ سيتم الاحتفاظ بالمنتجات بدون مجموعة.
Product.Description|Description|الوصف
Product.Edit|Modifier le produit|تعديل المنتج
Product.Generate|Générer|توليد
Product.Group|Famille|المجموعة
Product.GroupImageAsk|Ajouter une image à cette famille ?|إضافة صورة لهذه المجموعة؟
Product.Groups|Familles|المجموعات
Product.HasExpiration|Gérer la date d'expiration|تتبع تاريخ الانتهاء
Product.InitialStock|Stock initial|المخزون الأولي
Product.InUseNoDelete|« {0} » ne peut pas être supprimé : il est utilisé dans {1} vente(s) ou document(s). Supprimez d'abord ces ventes / documents. (Pour seulement le cacher, décochez « Actif ».)|« {0} » ما يمكنش يتمسح: مستعمل في {1} بيع ولا وثيقة. مسح هاد المبيعات / الوثائق أولا. (باش غير تخبيه، حيد « Actif ».)
Product.InUseDisable|Ce produit est utilisé dans des documents. Le désactiver ?|هذا المنتج مستعمل في وثائق. تعطيله؟
Product.IsService|Service (pas de stock)|خدمة (بدون مخزون)
Product.LastPurchasePrice|Dernier prix d'achat|آخر ثمن شراء
Product.LowStockQuantity|Seuil de stock bas|حد المخزون المنخفض
Product.LowStockWarning|Alerte stock bas|تنبيه المخزون المنخفض
Product.Markup|Marge|هامش الربح
Product.MoveTo|Déplacer vers...|نقل إلى...
Product.Name|Nom du produit|اسم المنتج
Product.New|Nouveau produit|منتج جديد
Product.NoGroup|Sans famille|بدون مجموعة
Product.ParentGroup|Famille parente|المجموعة الأم
Product.PreferredQuantity|Quantité souhaitée en stock|الكمية المرغوبة في المخزون
Product.Price|Prix de vente|ثمن البيع
Product.PriceChangeAllowed|Changement de prix autorisé|السماح بتغيير الثمن
Product.PriceTags|Étiquettes prix|ملصقات الأثمنة
Product.PrintList|Imprimer la liste|طباعة اللائحة
Product.ReorderPoint|Point de commande|نقطة إعادة الطلب
Product.Sort|Trier|ترتيب
Product.TabAppearance|Apparence|المظهر
Product.TabComments|Commentaires|الملاحظات
Product.TabGeneral|Général|عام
Product.TabStock|Stock|المخزون
Product.TagCopies|Nombre d'étiquettes par produit|عدد الملصقات لكل منتج
Product.Taxes|Taxes|الضرائب
Product.TaxIncluded|TTC|شامل الضريبة
Product.Unit|Unité|الوحدة
Product.UseDefaultQuantity|Ajouter avec la quantité par défaut|الإضافة بالكمية الافتراضية
Promo.AddGroup|Famille|مجموعة
Promo.AddProduct|Produit|منتج
Promo.Days|Jours|الأيام
Promo.Discount|Remise|التخفيض
Promo.End|Fin|النهاية
Promo.From|De|من
Promo.MinQty|Quantité min.|الكمية الدنيا
Promo.Price|Prix promo|ثمن العرض
Promo.Start|Début|البداية
Promo.Target|Produit / famille|المنتج / المجموعة
Promo.To|À|إلى
Promo.UseDiscount|utiliser la remise|استعمال التخفيض
Refund.Confirm|Confirmer le retour|تأكيد الإرجاع
Refund.ConfirmInfo|Confirmer le retour ? {0}|تأكيد الإرجاع؟ {0}
Refund.Done|Retour {0} enregistré.|تم تسجيل الإرجاع {0}.
Refund.CreditReduced|{0} retirés du crédit du client (pas d'argent à rendre pour cette partie).|{0} تنقصو من الدين ديال الزبون (ما كاينش فلوس للرد على هاد الجزء).
Refund.NoItems|Sélectionnez les articles à retourner.|اختر المنتجات المراد إرجاعها.
Refund.NotFound|Ticket « {0} » introuvable.|التذكرة « {0} » غير موجودة.
Refund.PaymentType|Mode de remboursement|طريقة الاسترداد
Refund.Quantity|Qté retour|كمية الإرجاع
Refund.ReceiptNumber|N° du ticket|رقم التذكرة
Refund.Refunded|Déjà retourné|تم إرجاعه
Refund.SelectAll|Tout sélectionner|تحديد الكل
Refund.Title|Retour / remboursement|إرجاع / استرداد
Refund.Total|Total à rembourser|المجموع للاسترداد
Report.CreditPayments|Encaissements de crédits|تحصيل الديون
Report.DailyTotals|Totaux journaliers|المجاميع اليومية
Report.Discounts|Remises accordées|التخفيضات الممنوحة
Report.Hourly|Ventes par heure|المبيعات حسب الساعة
Report.Inventory|Inventaires|الجرد
Report.Invoices|Liste des ventes|لائحة المبيعات
Report.ItemList|Détail des articles vendus|تفاصيل المنتجات المباعة
Report.LossDamage|Pertes et casse|الخسائر والتلف
Report.Profit|Marge bénéficiaire|هامش الربح
Report.PurchaseInvoices|Liste des achats|لائحة المشتريات
Report.PurchaseProducts|Achats par produit|المشتريات حسب المنتج
Report.PurchaseSuppliers|Achats par fournisseur|المشتريات حسب المورد
Report.PurchaseTax|TVA sur achats|الضريبة على المشتريات
Report.PurchaseUnpaid|Achats impayés|المشتريات غير المؤداة
Report.Refunds|Retours clients|إرجاعات الزبناء
Report.Run|Afficher|عرض
Report.SalesCustomers|Ventes par client|المبيعات حسب الزبون
Report.SalesGroups|Ventes par famille|المبيعات حسب المجموعة
Report.SalesPaymentTypes|Ventes par mode de paiement|المبيعات حسب طريقة الأداء
Report.SalesPaymentUsers|Paiements par utilisateur|الأداءات حسب المستخدم
Report.SalesProducts|Ventes par produit|المبيعات حسب المنتج
Report.SalesUsers|Ventes par utilisateur|المبيعات حسب المستخدم
Report.StartingCash|Entrées / sorties de caisse|حركات الصندوق
Report.StockReturns|Retours fournisseurs|الإرجاع للموردين
Report.StockValue|Valeur du stock|قيمة المخزون
Report.Tax|TVA collectée|الضريبة المحصلة
Report.Unpaid|Ventes impayées (crédit)|المبيعات غير المؤداة (دين)
Report.Voided|Articles annulés|المنتجات الملغاة
ReportGroup.Purchase|Achats|المشتريات
ReportGroup.Sales|Ventes|المبيعات
ReportGroup.Stock|Stock|المخزون
Scale.CodeLength|Longueur du code produit|طول رمز المنتج
Scale.Decimals|Décimales du poids/prix|الأرقام العشرية للوزن/الثمن
Scale.Enabled|Activer les codes-barres balance|تفعيل باركود الميزان
Scale.Info|Codes EAN-13 imprimés par la balance : préfixe + code produit + poids (ou prix) + clé.|رموز EAN-13 المطبوعة من الميزان: البادئة + رمز المنتج + الوزن (أو الثمن) + المفتاح.
Scale.Mode|Le code contient|الرمز يحتوي على
Scale.Prefix|Préfixe|البادئة
Scale.Price|Le prix|الثمن
Scale.Weight|Le poids|الوزن
Security.AdminCode|Code de l'administrateur|الكود ديال الأدمين
Security.AccessDenied|Accès refusé. Droits insuffisants.|تم رفض الولوج. صلاحيات غير كافية.
Security.Authorize|Authentification requise|التحقق مطلوب
Security.Denied|Vous n'avez pas le niveau d'accès nécessaire pour modifier cette option.|ليس لديك مستوى الولوج اللازم لتعديل هذا الخيار.
Security.Info|Niveau d'accès minimum (1 à 9) requis pour chaque opération. Les utilisateurs ayant un niveau inférieur devront saisir le mot de passe d'un responsable.|مستوى الولوج الأدنى (1 إلى 9) المطلوب لكل عملية. المستخدمون ذوو المستوى الأقل يجب أن يدخلوا كلمة مرور المسؤول.
Service.Delivery|Livraison|توصيل
Service.DineIn|Sur place|في المحل
Service.None|—|—
Service.Takeaway|À emporter|سفري
Settings.A4Footer|Pied de page des factures A4|تذييل فواتير A4
Settings.AskPriceQty|Activer la quantité et le prix (à chaque article : le prix puis la quantité)|تفعيل الكمية والثمن (فكل منتج: الثمن ومن بعد الكمية)
Settings.AskPriceIfZero|Demander le prix si le prix est 0|طلب الثمن إذا كان 0
Settings.Backup|Sauvegarde|النسخ الاحتياطي
Settings.BarcodePrefix|Préfixe des codes-barres générés|بادئة الباركود المولد
Settings.CashRegister|Nom de la caisse|اسم الصندوق
Settings.CashRounding|Arrondi espèces (ex : 0,5 ; 0 = aucun)|تقريب النقد (مثلاً 0,5 ؛ 0 = بدون)
Settings.ConfirmOnSave|Confirmer les articles lors de la mise en attente|تأكيد المنتجات عند التعليق
Settings.Copies|Nombre de copies du ticket|عدد نسخ التذكرة
Settings.Currency|Devise|العملة
Settings.CutPaper|Couper le papier (ESC/POS)|قص الورق (ESC/POS)
Settings.Decimals|Décimales|الأرقام العشرية
Settings.DefaultTax|TVA par défaut des nouveaux produits (%) — 0 = sans TVA|الضريبة الافتراضية للمنتجات الجديدة (%) — 0 = بدون ضريبة
Settings.Display|Afficheur client|شاشة الزبون
Settings.DrawerCommand|Commande d'ouverture du tiroir (ESC/POS)|أمر فتح الدرج (ESC/POS)
Settings.Email|Email|البريد الإلكتروني
Settings.Expiration|Gérer les dates d'expiration dans les achats|تتبع تواريخ الانتهاء في المشتريات
Settings.FontSize|Taille de police|حجم الخط
Settings.Footer|Pied de ticket|تذييل التذكرة
Settings.FullScreen|Plein écran|ملء الشاشة
Settings.General|Général|عام
Settings.Header|En-tête du ticket|رأس التذكرة
Settings.Kitchen|Cuisine|المطبخ
Settings.KitchenByGroup|Imprimante par famille|الطابعة حسب المجموعة
Settings.KitchenInfo|Les bons de cuisine sont imprimés lors de la mise en attente ou du verrouillage d'une vente.|تطبع طلبات المطبخ عند تعليق البيع أو قفله.
Settings.KitchenPrinter|Imprimante cuisine par défaut|طابعة المطبخ الافتراضية
Settings.Language|Langue|اللغة
Settings.Margin|Marge (pixels)|الهامش (بكسل)
Settings.MaxDiscount|Remise maximale pour les caissiers (%)|التخفيض الأقصى لأمناء الصندوق (%)
Settings.MergeItems|Regrouper les articles identiques|تجميع المنتجات المتطابقة
Settings.MovingAverage|Prix d'achat moyen pondéré (PMP)|ثمن الشراء المتوسط المرجح
Settings.NegativeStock|Avertir si stock insuffisant|التنبيه عند عدم كفاية المخزون
Settings.NoPrinter|Aucune|لا شيء
Settings.PaperWidth|Largeur du papier|عرض الورق
Settings.PricesIncludeTax|Les prix de vente incluent la TVA (TTC)|أثمنة البيع تشمل الضريبة
Settings.PrintByDefault|Imprimer le ticket avec la touche Entrée|طباعة التذكرة بزر Entrée
Settings.Printing|Impression|الطباعة
Settings.PrintLogo|Imprimer le logo|طباعة الشعار
Settings.QuickConfirm|Paiement rapide : montant exact pré-rempli|الأداء السريع: ملء المبلغ بالضبط تلقائياً
Settings.ReceiptPrinter|Imprimante de tickets|طابعة التذاكر
Settings.RestartRequired|Un redémarrage est nécessaire pour appliquer les changements. Redémarrer maintenant ?|يلزم إعادة التشغيل لتطبيق التغييرات. إعادة التشغيل الآن؟
Settings.Sales|Vente|البيع
Settings.Scale|Balance|الميزان
Settings.Screen|Écran|الشاشة
Settings.ShowAllProducts|Afficher tous les produits sur l'accueil|عرض جميع المنتجات في الصفحة الرئيسية
Settings.StartingCash|Demander le fond de caisse à la connexion|طلب رصيد الصندوق عند الدخول
Settings.TablesMode|Mode restaurant (tables / plan de salle)|وضع المطعم (الطاولات / القاعة)
Settings.Takeaway|Bouton « À emporter »|زر « سفري »
Settings.ItemSeparator|Ligne épaisse entre chaque article sur le ticket|خط غليظ بين كل منتج ومنتج فالتيكي
Settings.UseMainPrinter|Imprimer les tickets sur l'imprimante du poste principal (ce PC n'a pas d'imprimante)|طبع التيكيات فالإمبريمانت ديال البيسي الرئيسي (هاد البيسي ما عندوش إمبريمانت)
Settings.TaxSummary|Imprimer le détail de la TVA|طباعة تفاصيل الضريبة
License.Title|Licence OBDETEC|ترخيص OBDETEC
License.Unlimited|Licence active — illimitée|الترخيص مفعل — غير محدود
License.ValidUntil|Licence active jusqu'au {0} ({1} jours restants)|الترخيص مفعل حتى {0} (متبقي {1} يوم)
License.TrialLeft|Version d'essai — {0} jours restants|نسخة تجريبية — متبقي {0} يوم
License.TrialExpired|La période d'essai est terminée.|انتهت الفترة التجريبية.
License.Expired|La licence a expiré le {0}.|انتهى الترخيص في {0}.
License.OtherMachine|Cette clé est pour un autre ordinateur.|هذا المفتاح خاص بحاسوب آخر.
License.Clock|La date ou l'heure de l'ordinateur a été reculée (ou est fausse). Remettez la bonne date et la bonne heure dans Windows, puis rouvrez OBDETEC.|التاريخ ولا الساعة ديال الحاسوب ترجعو اللور (ولا غالطين). رجع التاريخ والساعة الصحاح في ويندوز، ومن بعد عاود حل OBDETEC.
License.BadKey|Clé d'activation invalide. Vérifiez la clé et réessayez.|مفتاح التفعيل غير صحيح. تحقق منه وحاول مجدداً.
License.KeyExpired|Cette clé est déjà expirée.|هذا المفتاح منتهي الصلاحية.
License.Locked|OBDETEC est bloqué. Contactez votre fournisseur pour renouveler votre licence. Vos données sont conservées : vous pouvez toujours faire une sauvegarde.|OBDETEC متوقف. اتصل بالمورد لتجديد الترخيص. بياناتك محفوظة ويمكنك دائماً عمل نسخة احتياطية.
License.MachineCode|Code de cet ordinateur|رمز هذا الحاسوب
License.SendCode|Envoyez ce code à votre fournisseur pour recevoir la clé d'activation.|أرسل هذا الرمز إلى المورد للحصول على مفتاح التفعيل.
License.ContactTitle|Pour continuer avec OBDETEC (abonnement), appelez-nous :|باش تكمل مع OBDETEC (الاشتراك)، عيط لينا:
License.WhatsAppText|Bonjour, je veux activer OBDETEC. Code de mon PC : {0} — Magasin : {1}|السلام، بغيت نفعل OBDETEC. الكود ديال البيسي: {0} — المحل: {1}
License.Copy|Copier|نسخ
License.Copied|Code copié|تم نسخ الرمز
License.Key|Clé d'activation|مفتاح التفعيل
License.Activate|Activer|تفعيل
License.Backup|Sauvegarder mes données|حفظ نسخة من بياناتي
License.Renew|Contactez votre fournisseur pour renouveler la licence.|اتصل بالمورد لتجديد الترخيص.
Settings.Buttons|Boutons|الأزرار
Settings.ButtonsInfo|Cochez les boutons à afficher sur l'écran de vente de ce PC. Décochez ceux que vous n'utilisez pas.|حدد الأزرار التي تظهر في شاشة البيع في هذا الحاسوب. أزل العلامة عن التي لا تستعملها.
Settings.ButtonsTop|Boutons du haut|الأزرار العلوية
Settings.ButtonsPayment|Modes de paiement rapides|طرق الأداء السريع
Settings.ButtonsOrder|Boutons du panier|أزرار السلة
Settings.ButtonsNote|Le bouton F10 (Paiement) est toujours affiché. Les raccourcis clavier (F2, F4, F9…) restent actifs même si le bouton est caché.|زر F10 (الأداء) يظهر دائماً. اختصارات لوحة المفاتيح (F2، F4، F9…) تبقى تعمل حتى لو أُخفي الزر.
Settings.Network|Plusieurs PC|عدة حواسيب
Network.Title|Connexion au poste principal|الاتصال بالحاسوب الرئيسي
Network.Info|Travaillez avec plusieurs PC sur le même stock et les mêmes ventes. Un PC est le poste principal (la base de données est sur lui), les autres s'y connectent par le Wi-Fi ou le câble réseau. Chaque PC garde ses propres imprimantes et son écran.|اخدم بعدة حواسيب على نفس المخزون ونفس المبيعات. حاسوب واحد هو الرئيسي (فيه قاعدة البيانات)، والآخرون يتصلون به عبر الواي فاي أو الكابل. كل حاسوب يحتفظ بطابعاته وشاشته.
Network.IsMain|Ce PC est le poste principal.|هذا الحاسوب هو الرئيسي.
Network.IsClient|Ce PC est connecté au poste principal {0}.|هذا الحاسوب متصل بالحاسوب الرئيسي {0}.
Network.Share|Autoriser les autres PC à se connecter|السماح للحواسيب الأخرى بالاتصال
Network.NewCode|Nouveau code|رمز جديد
Network.ConnectToMain|Connecter ce PC à un autre poste principal…|ربط هذا الحاسوب بحاسوب رئيسي آخر…
Network.Change|Changer le poste principal…|تغيير الحاسوب الرئيسي…
Network.Steps|Sur chaque autre PC : installez OBDETEC, puis au premier écran ou dans Paramètres › Plusieurs PC, choisissez « Connecter ce PC à un poste principal » et saisissez l'adresse et le code ci-dessus.\nLe poste principal doit rester allumé avec OBDETEC ouvert.|في كل حاسوب آخر: ثبت OBDETEC، ثم في الإعدادات › عدة حواسيب اختر « ربط هذا الحاسوب بحاسوب رئيسي » وأدخل العنوان والرمز أعلاه.\nيجب أن يبقى الحاسوب الرئيسي مشغلاً و OBDETEC مفتوحاً.
Network.ClientInfo|Saisissez le code affiché sur le poste principal (Paramètres › Plusieurs PC). L'adresse est facultative : si vous la laissez vide, OBDETEC retrouve le poste principal tout seul sur le réseau.|أدخل الرمز المعروض في الحاسوب الرئيسي (الإعدادات › عدة حواسيب). العنوان اختياري: إذا تركته فارغا يجد البرنامج الحاسوب الرئيسي وحده في الشبكة.
Network.ServerAddress|Adresse du poste principal|عنوان الحاسوب الرئيسي
Network.Code|Code de connexion|رمز الاتصال
Network.Test|Tester|اختبار
Network.Connect|Connecter|اتصال
Network.Connected|Connecté à « {0} »|متصل بـ « {0} »
Network.Restart|Ce PC est maintenant connecté au poste principal. OBDETEC va redémarrer.|هذا الحاسوب متصل الآن بالحاسوب الرئيسي. سيعاد تشغيل OBDETEC.
Network.UseLocal|Utiliser ce PC seul|استعمال هذا الحاسوب وحده
Network.UseLocalConfirm|Ce PC n'utilisera plus le poste principal et reprendra sa propre base de données. Continuer ?|لن يستعمل هذا الحاسوب الحاسوب الرئيسي وسيعود لقاعدة بياناته الخاصة. متابعة؟
Network.CannotReach|Impossible de joindre le poste principal. Vérifiez qu'il est allumé, que OBDETEC y est ouvert, et que les deux PC sont sur le même réseau.|تعذر الاتصال بالحاسوب الرئيسي. تأكد أنه مشغل وأن OBDETEC مفتوح فيه وأن الحاسوبين على نفس الشبكة.
Network.Unreachable|Le poste principal ({0}) ne répond pas.|الحاسوب الرئيسي ({0}) لا يجيب.
Network.BadAnswer|Réponse invalide du poste principal ({0}).|جواب غير صحيح من الحاسوب الرئيسي ({0}).
Network.BadKey|Code de connexion incorrect, ou partage désactivé sur le poste principal.|رمز الاتصال غير صحيح، أو المشاركة غير مفعلة في الحاسوب الرئيسي.
Network.RestoreOnMain|La restauration se fait sur le poste principal.|الاسترجاع يتم في الحاسوب الرئيسي.
Network.PhoneOnMain|La vente sur téléphone se configure sur le poste principal.|البيع على الهاتف يُضبط في الحاسوب الرئيسي.
Settings.Phone|Téléphone|الهاتف
Phone.Info|Vendez depuis vos téléphones (Android ou iPhone) connectés au même Wi-Fi que ce PC. Même stock, mêmes ventes et même rapport Z. Le PC doit rester allumé avec OBDETEC ouvert.|بيع من هواتفك (أندرويد أو آيفون) المتصلة بنفس الواي فاي مع هذا الحاسوب. نفس المخزون ونفس المبيعات ونفس تقرير Z. يجب أن يبقى الحاسوب مشغلاً و OBDETEC مفتوحاً.
Phone.Enabled|Activer la vente sur téléphone|تفعيل البيع على الهاتف
Phone.Port|Port|المنفذ
Phone.Running|Actif — ouvrez une de ces adresses sur le téléphone :|مفعل — افتح أحد هذه العناوين على الهاتف:
Phone.Stopped|Désactivé|غير مفعل
Phone.Apply|Appliquer|تطبيق
Phone.Firewall|Autoriser dans le pare-feu Windows|السماح في جدار حماية ويندوز
Phone.Steps|1. Connectez le téléphone au même Wi-Fi.\n2. Scannez le QR code avec l'appareil photo (ou tapez l'adresse dans Chrome / Safari).\n3. Menu du navigateur › « Ajouter à l'écran d'accueil ».\n4. Connectez-vous avec le mot de passe de l'utilisateur.\nSi la page ne s'ouvre pas : cliquez « Autoriser dans le pare-feu Windows ».|1. صل الهاتف بنفس الواي فاي.\n2. امسح رمز QR بالكاميرا (أو اكتب العنوان في كروم / سفاري).\n3. قائمة المتصفح › « إضافة إلى الشاشة الرئيسية ».\n4. ادخل بكلمة مرور المستخدم.\nإذا لم تفتح الصفحة: اضغط « السماح في جدار حماية ويندوز ».
Settings.Theme|Thème|المظهر
Settings.ThemeDark|Sombre|داكن
Settings.ThemeLight|Clair|فاتح
Settings.TestPrint|Imprimer un test|طباعة تجريبية
Settings.TileWidth|Taille des boutons produits|حجم أزرار المنتجات
Settings.VoidReason|Toujours demander le motif d'annulation|طلب سبب الإلغاء دائماً
Stock.Adjust|Corriger le stock|تصحيح المخزون
Stock.AdjustInfo|Nouvelle quantité en stock|الكمية الجديدة في المخزون
Stock.CreatePurchase|Créer le bon d'achat|إنشاء طلب الشراء
Stock.Expiration|Dates d'expiration|تواريخ الانتهاء
Stock.LowStock|Stock bas|المخزون المنخفض
Stock.Movement|Mouvements de stock|حركات المخزون
Stock.Quantities|Quantités|الكميات
Stock.Quantity|Stock|المخزون
Stock.Reorder|À commander|للطلب
Stock.ValueCost|Valeur du stock (achat)|قيمة المخزون (شراء)
Stock.ValueRetail|Valeur du stock (vente)|قيمة المخزون (بيع)
Tax.AssignAll|Appliquer à tous les produits|تطبيق على جميع المنتجات
Tax.AssignAllConfirm|Remplacer les taxes de TOUS les produits par « {0} » ?|استبدال ضرائب جميع المنتجات بـ « {0} »؟
Tax.Rate|Taux|النسبة
User.AccessLevel|Niveau d'accès|مستوى الولوج
User.Admin|Administrateur|مسؤول
User.CannotDeleteSelf|Vous ne pouvez pas supprimer votre propre compte.|لا يمكنك حذف حسابك الخاص.
User.Cashier|Caissier|أمين صندوق
User.Email|Email|البريد الإلكتروني
User.FirstName|Prénom|الاسم الشخصي
User.LastAdmin|Il doit rester au moins un administrateur (niveau 9).|يجب أن يبقى مسؤول واحد على الأقل (المستوى 9).
User.LastName|Nom|الاسم العائلي
User.NewPassword|Nouveau mot de passe (laisser vide pour garder)|كلمة مرور جديدة (اتركها فارغة للاحتفاظ)
User.Password|Mot de passe|كلمة المرور
User.PasswordConfirm|Confirmer le mot de passe|تأكيد كلمة المرور
User.PasswordInUse|Ce mot de passe est déjà utilisé par un autre utilisateur.|كلمة المرور هذه مستعملة من طرف مستخدم آخر.
User.PasswordMismatch|Les mots de passe ne correspondent pas.|كلمتا المرور غير متطابقتين.
User.PasswordRequired|Le mot de passe est obligatoire.|كلمة المرور إجبارية.
User.Saved|Profil enregistré|تم حفظ الملف الشخصي
Void.Other|Autre motif...|سبب آخر...
Void.Reason|Motif d'annulation|سبب الإلغاء
Void.ReasonInfo|Saisissez le motif|أدخل السبب
Z.ByUser|Par utilisateur|حسب المستخدم
Z.CashInDrawer|Espèces en caisse|النقود في الصندوق
Z.Credit|Crédit (non payé)|دين (غير مؤدى)
Z.Net|VENTES NETTES|صافي المبيعات
Z.PaymentTypes|Modes de paiement|طرق الأداء
Z.Refunds|Retours|الإرجاعات
Z.Sales|Ventes|المبيعات
Z.Taxes|TVA|الضرائب
Z.Voids|Articles annulés|المنتجات الملغاة
";
        /// <summary>
        /// French texts by key, filled only by the static constructor and read only by T. The
        /// dictionary uses the default string comparer, so lookups are ordinal and case-sensitive.
        /// For example, "btn.save" does not find "Btn.Save"; it falls through to the last-segment
        /// fallback in T and shows "save". French is also the fallback language for Arabic. So
        /// every key that should show a real text needs a non-empty entry here, even when the
        /// interface runs only in Arabic.
        /// </summary>
        private static readonly Dictionary<string, string> _fr = new Dictionary<string, string>();
        /// <summary>
        /// Arabic texts by key, filled in the same pass and from the same table lines as the French
        /// dictionary, so both hold exactly the same set of keys. An entry can still hold an empty
        /// string when the third field of its line is empty. T treats such an entry as missing and
        /// serves the French text instead. This dictionary is read only while IsRtl is true.
        /// </summary>
        private static readonly Dictionary<string, string> _ar = new Dictionary<string, string>();

        /// <summary>
        /// Builds both dictionaries from the table before the first access to any member of the
        /// class; the runtime runs a static constructor only once per process. An exception thrown
        /// here would leave the type unusable: every later access would fail with
        /// TypeInitializationException. The parsing steps below avoid throwing. Lines that do not
        /// fit the key, French, Arabic format are skipped, and a repeated key overwrites the
        /// earlier entry instead of raising an error.
        /// </summary>
        static L()
        {
            // The table is a verbatim string, so its line breaks are exactly the ones stored in
            // the source file. Splitting on line feed alone works with both common line-ending
            // styles. A file saved with carriage return plus line feed leaves a trailing carriage
            // return on each piece, and the next step removes it. The first piece is the empty
            // text right after the opening quote, and the last is whatever stands before the
            // closing quote. Both are dropped by the length check below.
            foreach (var line in Strings.Split('\n'))
            {
                // Removes only carriage returns at the very end of the line, then cuts the line at
                // every vertical bar. A well-formed line gives three parts: key, French text and
                // Arabic text. Because every bar splits the line, no text may contain a vertical
                // bar. For example, "A|x|y|z" gives four parts: the fourth is ignored and the
                // Arabic text becomes just "y". Spaces around the texts are kept as written.
                var parts = line.TrimEnd('\r').Split('|');
                // Skips lines with fewer than three parts and lines whose key is blank. This
                // covers the empty piece after the opening quote, the leftover piece before the
                // closing quote and any blank line inside the table. A line such as "Key|Texte",
                // with only two parts, is dropped entirely. That key then has no entry, so T
                // returns its last segment in both languages instead of the French text.
                if (parts.Length < 3 || parts[0].Trim().Length == 0) continue;
                // Only the key is trimmed, so spaces before it or before the first bar do not
                // change it: "  Btn.Ok |OK|x" is stored under "Btn.Ok". The two texts are not
                // trimmed, so a space typed before or after a text becomes part of what is shown.
                var key = parts[0].Trim();
                // A verbatim string does not interpret escape sequences. So where a text needs a
                // line break, the table holds the two characters backslash and n, and this step
                // turns them into a real line feed. "Menu.About", for example, becomes a two-line
                // text. Assigning through the indexer means a key repeated later in the table
                // silently replaces the earlier text instead of throwing. The last line for a key
                // wins for both languages.
                _fr[key] = parts[1].Replace("\\n", "\n");
                // Same line-break conversion for the Arabic text, applied on its own. A French
                // text may therefore contain line breaks that its Arabic text lacks, or the
                // reverse. Like the French entry, this one is stored even when the field is empty,
                // and T later treats an empty Arabic text as a reason to fall back to French.
                _ar[key] = parts[2].Replace("\\n", "\n");
            }
        }

        /// <summary>
        /// Accepts only the exact code "ar" as Arabic. Anything else, including null, "AR", "ar-MA"
        /// or an unknown code, selects French. This keeps Lang to two values, so IsRtl, Flow and T
        /// never meet a language they do not handle. The call only updates the static property and
        /// does nothing else. Texts already on screen are not retranslated, so callers must read T
        /// and Flow again after switching.
        /// </summary>
        public static void SetLanguage(string lang) => Lang = lang == "ar" ? "ar" : "fr";

        /// <summary>Texte selon la langue courante (français en repli).</summary>
        public static string T(string key)
        {
            // A null key returns an empty string instead of an exception. Dictionary.TryGetValue
            // throws ArgumentNullException for a null key, so this check must stay before the
            // lookups. An empty key passes this check. It finds no entry, because the constructor
            // skips blank keys, and reaches the last-segment step, which returns the empty key
            // itself.
            if (key == null) return "";
            // Picks the dictionary for the current language on every call, so the first lookup
            // after SetLanguage already uses the new language; there is no cache to clear. In
            // French mode, this step and the French fallback below both read the same dictionary.
            var dict = IsRtl ? _ar : _fr;
            // Returns the text in the current language only when it exists and is not empty. In
            // Arabic mode, for example, "Btn.Save" returns its Arabic text. If a key's Arabic
            // field were empty, the check would fail and the French text would be returned
            // instead. In French mode, this line alone settles every key that has a non-empty
            // French text.
            if (dict.TryGetValue(key, out var s) && s.Length > 0) return s;
            // Falls back to French in both languages. Unlike the step above, this one accepts an
            // empty text: a key whose French field is empty returns "" here and never reaches the
            // last-segment fallback. In French mode it re-reads the same dictionary, so there it
            // only matters for keys with an empty French text.
            if (_fr.TryGetValue(key, out s)) return s;
            // Reached only for a key with no entry in either dictionary, for example a misspelled
            // key or one that is not in the table. Keys are written as group.name, so the part
            // after the last dot is usually a readable word. Showing it keeps the interface from
            // displaying an empty label.
            var i = key.LastIndexOf('.');
            // With no dot, i is -1 and the whole key comes back: "Total" returns "Total". With
            // dots, the text after the last dot is returned: a missing "Report.Sales.Net" shows
            // "Net". A key ending in a dot, such as "Order.", gives i + 1 equal to the key length,
            // and Substring then returns an empty string.
            return i >= 0 ? key.Substring(i + 1) : key;
        }

        /// <summary>
        /// Runs the single-argument T with all its fallbacks, then fills the numbered placeholders
        /// with the arguments in order. In French, T("Common.DeleteConfirm", "Pain") gives
        /// "Voulez-vous vraiment supprimer « Pain » ?". T("Import.Done", 3, 2) gives "Import
        /// terminé : 3 ajouté(s), 2 mis à jour.". If a text names a placeholder index with no
        /// matching argument, string.Format throws FormatException; extra arguments are ignored.
        /// Numbers and dates are formatted with the thread's current culture, not with Lang.
        /// </summary>
        public static string T(string key, params object[] args) => string.Format(T(key), args);
    }
}
