/*
 * Holds the mod's panel text as an in-memory table and answers lookups by key for whichever of
 * thirteen languages is active. The static constructor fills Table once through Add, and after
 * that nothing writes to it. Each call to T does the following: it reads the selected Unity locale
 * through CurrentCode, reduces it with NormalizeCode to a code listed in Order, and turns that
 * code into a column index with IndexOf. It then returns that column, stepping back through fixed
 * columns when the text is empty. F adds invariant-culture formatting for entries with {n}
 * placeholders. MatchesAny compares a string against every column of one key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OldMarketAutomation
{
    // 轻量 i18n：按游戏内本地化语言（13 种）取词条，缺省回退 简中。
    // 每条词条 = 13 个语言值，顺序：
    // zh zh-Hant en fr de it ja ko pt ru es tr uk
    public static class ModLoc
    {
        /// <summary>
        /// Used in three ways. CurrentCode returns it when no locale can be read. NormalizeCode
        /// returns it for an empty code. NormalizeCode also uses it as the prefix test for
        /// Simplified Chinese, so editing it would change which codes map to column 0. It is
        /// spelled exactly like Order[0], so IndexOf resolves it to index 0.
        /// </summary>
        public const string DefaultLang = "zh"; // 简中缺省
        /// <summary>
        /// Position i here names the language Add stores at index i of every array. IndexOf
        /// compares these entries with ordinal, case-sensitive equality, so NormalizeCode must
        /// return exactly this spelling, including the capital H in zh-Hant. T hard-codes index 2
        /// for English and 0 for Simplified Chinese. Reordering this array therefore means changing
        /// Add's parameter list, those two indices and every Add call together.
        /// </summary>
        private static readonly string[] Order = { "zh", "zh-Hant", "en", "fr", "de", "it", "ja", "ko", "pt", "ru", "es", "tr", "uk" };

        /// <summary>
        /// Maps each key to its translation array. Only Add writes to it, and only the static
        /// constructor calls Add; T and MatchesAny only read it. The dictionary uses the default
        /// string comparer, which is ordinal and case-sensitive, so a key must be written exactly
        /// as registered.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>();

        /// <summary>
        /// Every one of the thirteen language parameters is required, so each stored array has
        /// exactly thirteen elements. Any index IndexOf can return, from 0 to 12, is therefore in
        /// range for T. Passing null or an empty string for one language does not fail here; T
        /// later treats that slot as missing and falls back.
        /// </summary>
        private static void Add(string key, string zh, string zhHant, string en, string fr, string de, string it, string ja, string ko, string pt, string ru, string es, string tr, string uk)
        {
            // The indexer assignment overwrites an existing key instead of throwing. If the same
            // key were registered twice, the later call would replace the earlier text without any
            // error, whereas Dictionary.Add would throw on the duplicate.
            Table[key] = new[] { zh, zhHant, en, fr, de, it, ja, ko, pt, ru, es, tr, uk };
        }

        /// <summary>
        /// The runtime runs this once, before the first use of any ModLoc member, and after the
        /// static field initializers have created Order and Table. That ordering is what lets the
        /// Add calls below write into Table. If any statement here threw, the type would fail to
        /// initialize, and every later access to ModLoc would throw TypeInitializationException.
        /// </summary>
        static ModLoc()
        {
            // The four panel titles are plain strings without placeholders, so T returns them
            // ready to display. Each call passes its thirteen values in Order's sequence:
            // Simplified Chinese first, English third, Ukrainian last.
            Add("panel.title.barn", "畜棚自动化配置", "畜棚自動化設定", "Barn Automation Settings", "Paramètres d'automatisation de l'étable", "Einstellungen der Stallautomatisierung", "Impostazioni automazione stalla", "畜舎自動化設定", "축사 자동화 설정", "Configurações de automação do estábulo", "Настройки автоматизации коровника", "Ajustes de automatización del establo", "Ahır otomasyon ayarları", "Налаштування автоматизації корівника");
            Add("panel.title.farm", "农田自动化配置", "農田自動化設定", "Farm Automation Settings", "Paramètres d'automatisation du champ", "Einstellungen der Feldautomatisierung", "Impostazioni automazione campi", "農地自動化設定", "농지 자동화 설정", "Configurações de automação da lavoura", "Настройки автоматизации поля", "Ajustes de automatización del campo", "Tarla otomasyon ayarları", "Налаштування автоматизації поля");
            Add("panel.title.orchard", "果园自动化配置", "果園自動化設定", "Orchard Automation Settings", "Paramètres d'automatisation du verger", "Einstellungen der Obstgartenautomatisierung", "Impostazioni automazione frutteto", "果樹園自動化設定", "과수원 자동화 설정", "Configurações de automação do pomar", "Настройки автоматизации сада", "Ajustes de automatización del huerto", "Meyve bahçesi otomasyon ayarları", "Налаштування автоматизації саду");
            Add("panel.title.fisher", "渔夫自动化配置", "漁夫自動化設定", "Fisher Automation Settings", "Paramètres d'automatisation du pêcheur", "Einstellungen der Fischer-Automatisierung", "Impostazioni automazione pescatore", "漁師自動化設定", "어부 자동화 설정", "Configurações de automação do pescador", "Настройки автоматизации рыбака", "Ajustes de automatización del pescador", "Balıkçı otomasyon ayarları", "Налаштування автоматизації рибалки");
            // The orchard subtitle spreads its thirteen arguments over several source lines, one
            // language per line. The line order is the argument order, so the rows must stay in
            // Order's sequence. Moving one row would put that language's text into another
            // language's column.
            Add("panel.sub.orchard", "果农员会自动为果树浇水，并收获成熟果实与蜂箱蜂蜜（不自动补货/补种）",
                "果農員會自動為果樹澆水，並收穫成熟果實與蜂箱蜂蜜（不自動補貨/補種）",
                "The orchard worker waters fruit trees and harvests ripe fruit and hive honey (no restock/replant).",
                "L'ouvrier du verger arrose les arbres et récolte les fruits mûrs et le miel des ruches (sans réapprovisionnement ni replantation).",
                "Der Obstgartenarbeiter bewässert Obstbäume und erntet reife Früchte sowie Bienenhonig (kein Nachschub/Nachpflanzen).",
                "Il lavoratore del frutteto annaffia gli alberi e raccoglie frutti maturi e miele (senza rifornimento/ripiantamento).",
                "果樹園係は果樹に水をやり、成熟した果実と養蜂箱の蜂蜜を収穫します（補充・植え替えはしません）。",
                "과수원 관리인은 과일나무에 물을 주고 익은 열매와 벌통 꿀을 수확합니다(보충/재식 없음).",
                "O trabalhador do pomar rega as árvores e colhe frutas maduras e mel das colmeias (sem reposição/replantio).",
                "Садовник поливает деревья и собирает спелые плоды и мёд из ульев (без пополнения и подсадки).",
                "El trabajador del huerto riega los árboles y cosecha fruta madura y miel (sin reposición ni replante).",
                "Bahçe işçisi meyve ağaçlarını sular, olgun meyve ve kovan balını toplar (stok/ekim yapmaz).",
                "Садівник поливає дерева та збирає стиглі плоди й мед із вуликів (без поповнення й підсадження).");
            // The fisher subtitle describes buying replacement traps for coins. Like the other
            // entries it carries no placeholders, so any figures shown here stay fixed text and do
            // not change with game values.
            Add("panel.sub.fisher", "渔夫会自动收获鱼笼，鱼笼用尽后原地购买补充（消耗金币）",
                "漁夫會自動收穫魚籠，魚籠用盡後原地購買補充（消耗金幣）",
                "The fisher harvests fish traps and buys replacements in place when depleted (costs coins).",
                "Le pêcheur récolte les nasses et achète des remplacements sur place une fois usées (coûte des pièces).",
                "Der Fischer leert Fischreusen und kauft am Ort Ersatz, wenn sie verbraucht sind (kostet Münzen).",
                "Il pescatore raccoglie le nasse e ne compra di nuove sul posto quando si esauriscono (costa monete).",
                "漁師は魚かごを収穫し、使い切るとその場で新しいかごを購入します（コイン消費）。",
                "어부는 통발을 수확하고 다 쓰면 그 자리에서 새 통발을 구매합니다(코인 소모).",
                "O pescador colhe as armadilhas e compra novas no local quando se esgotam (custa moedas).",
                "Рыбак собирает улов из сетей и покупает новые на месте, когда они изношены (тратит монеты).",
                "El pescador recoge las trampas y compra nuevas en el sitio cuando se agotan (cuesta monedas).",
                "Balıkçı ağları toplar, tükenince yerinde yenisini satın alır (para harcar).",
                "Рибалка збирає улов із сіток і купує нові на місці, коли вони зношені (витрачає монети).");
            // Feeder-area subtitle given as thirteen wrapped arguments. Semicolons and the +/-
            // sign are part of the translated text, not separators that this class interprets. T
            // returns the whole string unchanged.
            Add("panel.sub.feeder", "右侧为畜棚 1:1 俯视地形图；拖拽左侧物种到已开区域（地图中的区域）；数量可随时 +/-；自动保存",
                "右側為畜棚 1:1 俯視地形圖；拖曳左側物種到已開區域（地圖中的區域）；數量可隨時 +/-；自動儲存",
                "Right side: 1:1 top-down barn map; drag species from the left onto an open area (a map region); adjust counts with +/-; saves automatically.",
                "À droite : carte 1:1 de l'étable ; glissez les espèces vers une zone ouverte (région de la carte) ; ajustez avec +/- ; sauvegarde auto.",
                "Rechts: Stallkarte 1:1 von oben; Tierarten aus der linken Liste auf offene Bereiche (Kartenregionen) ziehen; Mengen mit +/-; automatisch gespeichert.",
                "A destra: mappa 1:1 della stalla; trascina le specie nelle aree aperte (regioni della mappa); quantità con +/-; salvataggio automatico.",
                "右側は畜舎の1:1俯瞰マップです。左の種を解放済み区域（マップ上の区域）へドラッグし、+/-で数量を調整、自動保存されます。",
                "오른쪽은 축사 1:1 평면 지도입니다. 왼쪽 종을 열린 구역(지도 구역)으로 끌어다 놓고 +/-로 수량을 조절하며 자동 저장됩니다.",
                "À direita: mapa 1:1 do estábulo; arraste as espécies para uma área aberta (região do mapa); ajuste com +/-; salvamento automático.",
                "Справа: карта коровника 1:1 сверху; перетащите виды слева в открытые области (регионы карты); количество меняется кнопками +/-; автосохранение.",
                "A la derecha: mapa 1:1 del establo; arrastra las especies a una zona abierta (región del mapa); ajusta con +/-; guardado automático.",
                "Sağda: ahırın 1:1 üstten haritası; soldaki türleri açık alanlara (harita bölgelerine) sürükleyin; sayıyı +/- ile ayarlayın; otomatik kaydedilir.",
                "Праворуч: карта корівника 1:1 згори; перетягніть види ліворуч у відкриті області (регіони карти); кількість змінюється кнопками +/-; автозбереження.");
            // The limit of 16 plots per area appears as literal text in each translation. No code
            // in this class checks or enforces that number, so a change to the limit elsewhere
            // would need all thirteen strings edited by hand.
            Add("panel.sub.grower", "拖拽左侧物种到右侧已开区域；每块区域最多 16 格；数量可随时 +/-；配置实时生效并自动保存",
                "拖曳左側物種到右側已開區域；每塊區域最多 16 格；數量可隨時 +/-；設定即時生效並自動儲存",
                "Drag species from the left into an open area on the right; each area holds up to 16 plots; adjust counts with +/-; changes apply instantly and save automatically.",
                "Glissez les espèces vers une zone ouverte à droite ; chaque zone accueille 16 parcelles max ; +/- pour les quantités ; application immédiate et sauvegarde auto.",
                "Tiere aus der linken Liste auf offene Bereiche rechts ziehen; pro Bereich max. 16 Felder; Mengen mit +/-; Änderungen sofort aktiv und automatisch gespeichert.",
                "Trascina le specie in un'area aperta a destra; ogni area ha fino a 16 appezzamenti; quantità con +/-; effetto immediato e salvataggio automatico.",
                "左の種を右の解放済み区域へドラッグします。各区域は最大16区画、数量は+/-で調整でき、変更は即時反映・自動保存されます。",
                "왼쪽 종을 오른쪽 열린 구역으로 끌어다 놓습니다. 구역당 최대 16칸이며 +/-로 수량을 조절하고 즉시 적용·자동 저장됩니다.",
                "Arraste as espécies para uma área aberta à direita; cada área comporta até 16 canteiros; ajuste com +/-; aplicação imediata e salvamento automático.",
                "Перетащите виды слева в открытую область справа; в каждой области до 16 грядок; количество меняется кнопками +/-; изменения сразу действуют и сохраняются.",
                "Arrastra las especies a una zona abierta a la derecha; cada zona admite hasta 16 parcelas; ajusta con +/-; se aplica al instante y se guarda automáticamente.",
                "Soldaki türleri sağdaki açık alana sürükleyin; her alan en fazla 16 parsel tutar; sayıyı +/- ile ayarlayın; anında uygulanır ve otomatik kaydedilir.",
                "Перетягніть види ліворуч у відкриту область праворуч; в кожній області до 16 грядок; кількість змінюється кнопками +/-; зміни діють одразу й зберігаються автоматично.");
            // The label for the close button. It is a single short word per language with no
            // placeholder, so calling F on it returns the same text as T.
            Add("panel.close", "关闭", "關閉", "Close", "Fermer", "Schließen", "Chiudi", "閉じる", "닫기", "Fechar", "Закрыть", "Cerrar", "Kapat", "Закрити");

            // 顶部标签
            Add("tab.barn", "畜棚", "畜棚", "Barn", "Étable", "Stall", "Stalla", "畜舎", "축사", "Estábulo", "Коровник", "Establo", "Ahır", "Корівник");
            // Tab labels are short forms of the panel titles. Where the Simplified and Traditional
            // Chinese words are identical, as for the barn tab, both columns still receive the
            // value. That keeps the Traditional column non-empty, so T does not fall back to
            // English for it.
            Add("tab.farm", "农田", "農田", "Farm", "Champ", "Feld", "Campi", "農地", "농지", "Lavoura", "Поле", "Campo", "Tarla", "Поле");
            // The orchard tab label. Several languages shorten it to their general word for
            // garden, and the table stores exactly what is passed without any check.
            Add("tab.orchard", "果园", "果園", "Orchard", "Verger", "Obstgarten", "Frutteto", "果樹園", "과수원", "Pomar", "Сад", "Huerto", "Bahçe", "Сад");
            // The fisher tab label. The same thirteen words are registered again under
            // employee.fisher, and each key keeps its own copy, so editing one key does not change
            // the other.
            Add("tab.fisher", "渔夫", "漁夫", "Fisher", "Pêcheur", "Fischer", "Pescatore", "漁師", "어부", "Pescador", "Рыбак", "Pescador", "Balıkçı", "Рибалка");

            // 果农面板
            Add("panel.orchard.title", "果农员说明", "果農員說明", "Orchard Worker Guide", "Guide de l'ouvrier du verger", "Hinweise Obstgartenarbeiter", "Guida del lavoratore del frutteto", "果樹園係の説明", "과수원 관리인 안내", "Guia do trabalhador do pomar", "Инструкция садовника", "Guía del trabajador del huerto", "Bahçe işçisi rehberi", "Інструкція садівника");
            // Each language argument is a chain of string literals joined with +. The C# compiler
            // folds such a chain into one constant, so there is no concatenation cost at run time.
            // The \n escapes become real line breaks, and the display has to render multi-line
            // text. There is no {n} placeholder, so T is enough to show it. If a literal brace
            // were ever added, F would hit a FormatException and fall back to the unformatted
            // text.
            Add("panel.orchard.help",
                "处理对象：场景中所有果树与蜂箱\n\n" +
                "· 未浇水且当季可生长的果树 → 自动浇水\n" +
                "  （非当季果树跳过，不浪费行动）\n" +
                "· 成熟果树 → 自动收获果实\n" +
                "· 装有蜜蜂且成熟的蜂箱 → 自动收获蜂蜜\n\n" +
                "· 无自动补货、无自动补种（不会购买/种植）\n" +
                "· 与饲养员/种植员共用 100 格随身背包\n" +
                "· 背包放不下时先卸货到“收获后放置”的去向，\n" +
                "  卸完再回来继续\n\n" +
                "工作速度与碰撞规则与其他员工一致；\n" +
                "面板底部的“自动工作”总开关同样控制果农员。",
                "處理對象：場景中所有果樹與蜂箱\n\n" +
                "・未澆水且當季可生長的果樹 → 自動澆水\n" +
                "  （非當季果樹跳過，不浪費行動）\n" +
                "・成熟果樹 → 自動收穫果實\n" +
                "・裝有蜜蜂且成熟的蜂箱 → 自動收穫蜂蜜\n\n" +
                "・無自動補貨、無自動補種（不會購買/種植）\n" +
                "・與飼養員/種植員共用 100 格隨身背包\n" +
                "・背包放不下時先卸貨到「收穫後放置」的去向，\n" +
                "  卸完再回來繼續\n\n" +
                "移動速度與碰撞規則與其他員工一致；\n" +
                "面板底部的「自動工作」總開關同樣控制果農員。",
                "Targets: all fruit trees and beehives in the scene\n\n" +
                "· Unwatered in-season trees → water automatically\n" +
                "  (out-of-season trees are skipped)\n" +
                "· Ripe trees → harvest fruit\n" +
                "· Beehives with bees and ripe → harvest honey\n\n" +
                "· No restocking or replanting (no buying/planting)\n" +
                "· Shares the 100-slot backpack with Feeder/Grower\n" +
                "· When the backpack is full, unload to the selected destination first, then return\n\n" +
                "Movement speed and collision rules match other workers;\nthe Auto Work switch at the bottom also applies to the orchard worker.",
                "Cibles : tous les arbres fruitiers et ruches de la scène\n\n" +
                "· Arbres non arrosés et de saison → arrosage automatique\n  (les arbres hors saison sont ignorés)\n" +
                "· Arbres mûrs → récolte des fruits\n" +
                "· Ruches avec abeilles et mûres → récolte du miel\n\n" +
                "· Aucun réapprovisionnement ni replantation (pas d'achat/plantation)\n" +
                "· Sac de 100 places partagé avec l'éleveur/le cultivateur\n" +
                "· Si le sac est plein, décharger vers la destination choisie, puis revenir\n\n" +
                "Vitesse et collisions identiques aux autres employés ;\nle commutateur « Travail auto » en bas s'applique aussi.",
                "Ziele: alle Obstbäume und Bienenstöcke der Szene\n\n" +
                "· Unbewässerte Bäume in der Saison → automatisch gießen\n  (Bäume außerhalb der Saison werden übersprungen)\n" +
                "· Reife Bäume → Obst ernten\n· Bienenstöcke mit Bienen und reif → Honig ernten\n\n" +
                "· Kein Nachschub, kein Nachpflanzen (kein Kauf/Pflanzen)\n" +
                "· Teilt sich den 100-Platz-Rucksack mit Tierpfleger/Feldarbeiter\n" +
                "· Bei vollem Rucksack erst zur gewählten Ablage entladen, dann zurück\n\n" +
                "Tempo und Kollision wie bei anderen Angestellten;\nder Schalter „Auto-Arbeit“ unten gilt auch hier.",
                "Obiettivi: tutti gli alberi da frutto e gli alveari della scena\n\n" +
                "· Alberi non annaffiati e di stagione → annaffiatura automatica\n  (gli alberi fuori stagione vengono ignorati)\n" +
                "· Alberi maturi → raccolta frutti\n· Alveari con api e maturi → raccolta miele\n\n" +
                "· Nessun rifornimento né ripiantamento (nessun acquisto/piantagione)\n" +
                "· Zaino da 100 posti condiviso con allevatore/coltivatore\n" +
                "· Se lo zaino è pieno, scarica nella destinazione scelta e poi torna\n\n" +
                "Velocità e collisioni come gli altri dipendenti;\nlo switch «Lavoro auto» in basso vale anche qui.",
                "対象：シーン内のすべての果樹と養蜂箱\n\n" +
                "・水やりが未完了で旬の果樹 → 自動で水やり\n  （旬でない果樹はスキップ）\n" +
                "・成熟した果樹 → 果実を自動収穫\n" +
                "・ミツバチがいて成熟した巣箱 → 蜂蜜を自動収穫\n\n" +
                "・補充・植え替えは行いません（購入・植栽なし）\n" +
                "・飼育係/栽培係と100枠の携帯リュックを共有\n" +
                "・リュックが満杯なら選択した搬出先へ降ろしてから再開\n\n" +
                "移動速度と当たり判定は他の従業員と同じです。\n" +
                "下部の「自動作業」スイッチも果樹園係に適用されます。",
                "대상: 씬의 모든 과일나무와 벌통\n\n" +
                "· 물을 주지 않았고 제철인 과일나무 → 자동 물주기\n  (제철이 아닌 나무는 건너뜀)\n" +
                "· 익은 과일나무 → 열매 자동 수확\n· 벌이 있고 익은 벌통 → 꿀 자동 수확\n\n" +
                "· 보충·재식 없음(구매/심기 안 함)\n· 사육사/재배사와 100칸 가방 공유\n" +
                "· 가방이 가득 차면 선택한 보관지로 내린 뒤 다시 계속\n\n" +
                "이동 속도와 충돌 규칙은 다른 직원과 같습니다.\n" +
                "하단의 '자동 작업' 스위치도 과수원 관리인에게 적용됩니다.",
                "Alvos: todas as árvores frutíferas e colmeias da cena\n\n" +
                "· Árvores sem rega e da estação → regar automaticamente\n  (fora da estação são ignoradas)\n" +
                "· Árvores maduras → colher frutos\n· Colmeias com abelhas e maduras → colher mel\n\n" +
                "· Sem reposição nem replantio (sem compra/plantio)\n" +
                "· Compartilha a mochila de 100 espaços com criador/cultivador\n" +
                "· Com a mochila cheia, descarregue no destino escolhido e depois volte\n\n" +
                "Velocidade e colisões iguais aos outros funcionários;\no botão «Trabalho auto» na parte inferior também se aplica.",
                "Цели: все фруктовые деревья и ульи в сцене\n\n" +
                "· Немытые деревья в сезон → автополив\n  (деревья вне сезона пропускаются)\n" +
                "· Созревшие деревья → сбор плодов\n· Ульи с пчёлами и созревшие → сбор мёда\n\n" +
                "· Без пополнения и подсадки (не покупает и не сажает)\n" +
                "· Общий рюкзак на 100 ячеек с животноводом/агрономом\n" +
                "· Если рюкзак полон, выгрузите в выбранное место и вернитесь\n\n" +
                "Скорость и коллизии как у других работников;\nпереключатель «Авторабота» внизу действует и на садовника.",
                "Objetivo: todos los árboles frutales y colmenas de la escena\n\n" +
                "· Árboles sin regar y de temporada → regar automáticamente\n  (los de fuera de temporada se omiten)\n" +
                "· Árboles maduros → cosechar fruta\n· Colmenas con abejas y maduras → cosechar miel\n\n" +
                "· Sin reposición ni replantación (sin compra ni plantación)\n" +
                "· Comparte la mochila de 100 espacios con cuidador/cultivador\n" +
                "· Con la mochila llena, descarga en el destino elegido y vuelve\n\n" +
                "Velocidad y colisiones iguales que otros empleados;\nel botón «Trabajo auto» inferior también se aplica.",
                "Hedefler: sahnedeki tüm meyve ağaçları ve kovanlar\n\n" +
                "· Sulandırılmamış ve mevsimindeki ağaçlar → otomatik sulama\n  (mevsim dışı ağaçlar atlanır)\n" +
                "· Olgun ağaçlar → meyve toplama\n· Arılı ve olgun kovanlar → bal toplama\n\n" +
                "· Stoklama ve yeniden ekim yok (satın alma/ekim yapmaz)\n" +
                "· Besleyici/çiftçi ile 100 yuvalı sırt çantasını paylaşır\n" +
                "· Çanta doluysa seçilen yere boşaltıp geri döner\n\n" +
                "Hız ve çarpışma diğer çalışanlarla aynı;\nalttaki «Otomatik çalışma» anahtarı burada da geçerli.",
                "Цілі: усі фруктові дерева та вулики на сцені\n\n" +
                "· Немиті дерева в сезон → автополив\n  (дерева поза сезоном пропускаються)\n" +
                "· Стиглі дерева → збір плодів\n· Вулики з бджолами та стиглі → збір меду\n\n" +
                "· Без поповнення й підсадження (не купує й не садить)\n" +
                "· Спільний рюкзак на 100 місць із тваринником/агрономом\n" +
                "· Якщо рюкзак повний, вивантажте у вибране місце й повернітеся\n\n" +
                "Швидкість і зіткнення як в інших працівників;\nперемикач «Авторобота» внизу діє й на садівника.");

            // 渔夫面板
            Add("panel.fisher.title", "渔夫说明", "漁夫說明", "Fisher Guide", "Guide du pêcheur", "Hinweise Fischer", "Guida del pescatore", "漁師の説明", "어부 안내", "Guia do pescador", "Инструкция рыбака", "Guía del pescador", "Balıkçı rehberi", "Інструкція рибалки");
            // The 60 C price and the new-trap-first order appear here as fixed wording in all
            // thirteen languages. They are not placeholders, so this help text shows the same
            // figure whatever price is passed to panel.fisher.stats through its {3} and {5} slots.
            Add("panel.fisher.help",
                "处理对象：场景中所有鱼笼\n\n" +
                "· 鱼笼里有鱼 → 自动收获到 100 格背包\n" +
                "· 鱼笼达到最大收获次数后 → 立即在原地\n" +
                "  购买 1 个新鱼笼补上（扣除商店价格，\n" +
                "  默认 60 C/个；先放新笼再收旧笼）\n" +
                "· 金币不足或背包放不下时跳过该鱼笼、不消耗\n\n" +
                "· 与饲养员/种植员/果农员共用 100 格背包与\n" +
                "  “收获后放置”去向\n\n" +
                "渔夫只处理鱼笼，不喂养动物、不种植、不浇水。\n" +
                "工作速度与碰撞规则与其他员工一致；\n" +
                "面板底部的“自动工作”总开关同样控制渔夫。",
                "處理對象：場景中所有魚籠\n\n" +
                "・魚籠裡有魚 → 自動收穫到 100 格背包\n" +
                "・魚籠達到最大收穫次數後 → 立即在原地\n" +
                "  購買 1 個新魚籠補上（扣除商店價格，\n" +
                "  預設 60 C/個；先放新籠再收舊籠）\n" +
                "・金幣不足或背包放不下時跳過該魚籠、不消耗\n\n" +
                "・與飼養員/種植員/果農員共用 100 格背包與\n" +
                "  「收穫後放置」去向\n\n" +
                "漁夫只處理魚籠，不餵養動物、不種植、不澆水。\n" +
                "移動速度與碰撞規則與其他員工一致；\n" +
                "面板底部的「自動工作」總開關同樣控制漁夫。",
                "Targets: all fish traps in the scene\n\n" +
                "· Trap with fish → harvest into the 100-slot backpack\n" +
                "· Trap reaches max harvests → immediately buy 1 new trap in place\n" +
                "  (shop price deducted, default 60 C each; place new trap before collecting old one)\n" +
                "· If coins are short or the backpack is full, skip that trap without consuming\n\n" +
                "· Shares the 100-slot backpack and destination with Feeder/Grower/Orchard worker\n\n" +
                "Only handles fish traps; does not feed, plant or water.\n" +
                "Movement speed and collision rules match other workers;\nthe Auto Work switch at the bottom also applies to the fisher.",
                "Cibles : toutes les nasses de la scène\n\n" +
                "· Nasse avec poisson → récolte dans le sac de 100 places\n" +
                "· Nasse au nombre max de récoltes → achète immédiatement 1 nouvelle nasse sur place\n" +
                "  (prix boutique déduit, 60 C par défaut ; placer la nouvelle avant de retirer l'ancienne)\n" +
                "· Pièces insuffisantes ou sac plein : nasse ignorée sans consommation\n\n" +
                "· Partage le sac de 100 places et la destination avec éleveur/cultivateur/ouvrier du verger\n\n" +
                "Ne s'occupe que des nasses ; ne nourrit pas, ne plante pas, n'arrose pas.\n" +
                "Vitesse et collisions identiques aux autres employés ;\nle commutateur « Travail auto » en bas s'applique aussi.",
                "Ziele: alle Fischreusen der Szene\n\n" +
                "· Reuse mit Fisch → Ernte in den 100-Platz-Rucksack\n" +
                "· Reuse bei maximaler Erntezahl → sofort 1 neue Reuse am Ort kaufen\n" +
                "  (Ladenpreis wird abgezogen, standardmäßig 60 C; neue zuerst setzen, dann alte einsammeln)\n" +
                "· Zu wenig Münzen oder Rucksack voll: Reuse ohne Verbrauch überspringen\n\n" +
                "· Teilt 100-Platz-Rucksack und Ablageziel mit Tierpfleger/Feldarbeiter/Obstgartenarbeiter\n\n" +
                "Behandelt nur Reusen; füttert nicht, pflanzt nicht, wässert nicht.\n" +
                "Tempo und Kollision wie bei anderen Angestellten;\nder Schalter „Auto-Arbeit“ unten gilt auch für den Fischer.",
                "Obiettivi: tutte le nasse della scena\n\n" +
                "· Nassa con pesci → raccolta nello zaino da 100 posti\n" +
                "· Nassa al massimo delle raccolte → acquista subito 1 nuova nassa sul posto\n" +
                "  (prezzo negozio detratto, 60 C di default; posiziona la nuova prima di prendere la vecchia)\n" +
                "· Monete insufficienti o zaino pieno: salta la nassa senza consumarla\n\n" +
                "· Condivide zaino da 100 posti e destinazione con allevatore/coltivatore/lavoratore del frutteto\n\n" +
                "Gestisce solo le nasse; non nutre, non pianta, non annaffia.\n" +
                "Velocità e collisioni come gli altri dipendenti;\nlo switch «Lavoro auto» in basso vale anche per il pescatore.",
                "対象：シーン内のすべての魚かご\n\n" +
                "・魚かごに魚がいる → 100枠のリュックへ自動収穫\n" +
                "・魚かごが最大収穫回数に達した → その場で\n" +
                "  新しい魚かごを1個購入（店価格を差引、\n" +
                "  既定60 C/個；新しいかごを置いてから古いかごを回収）\n" +
                "・コイン不足やリュック満杯なら、その魚かごを消費せずスキップ\n\n" +
                "・飼育係/栽培係/果樹園係と100枠リュックと搬出先を共有\n\n" +
                "魚かごのみ処理し、餌やり・植栽・水やりはしません。\n" +
                "移動速度と当たり判定は他の従業員と同じです。\n" +
                "下部の「自動作業」スイッチも漁師に適用されます。",
                "대상: 씬의 모든 통발\n\n" +
                "· 물고기가 든 통발 → 100칸 가방으로 자동 수확\n" +
                "· 통발이 최대 수확 횟수에 도달 → 즉시 그 자리에서\n" +
                "  새 통발 1개 구매(상점 가격 차감,\n" +
                "  기본 60 C/개; 새 통발을 먼저 설치하고 기존 통발 수거)\n" +
                "· 코인 부족 또는 가방이 가득 차면 소비 없이 해당 통발 건너뜀\n\n" +
                "· 사육사/재배사/과수원 관리인과 100칸 가방 및 보관지 공유\n\n" +
                "통발만 처리하며 먹이 주기·심기·물주기는 하지 않습니다.\n" +
                "이동 속도와 충돌 규칙은 다른 직원과 같습니다.\n" +
                "하단의 '자동 작업' 스위치도 어부에게 적용됩니다.",
                "Alvos: todas as armadilhas da cena\n\n" +
                "· Armadilha com peixe → colher na mochila de 100 espaços\n" +
                "· Armadilha atinge o máximo de colheitas → compra já 1 nova armadilha no local\n" +
                "  (preço da loja deduzido, padrão 60 C cada; coloque a nova antes de recolher a antiga)\n" +
                "· Moedas insuficientes ou mochila cheia: pule essa armadilha sem consumir\n\n" +
                "· Compartilha a mochila de 100 espaços e o destino com criador/cultivador/trabalhador do pomar\n\n" +
                "Cuida só das armadilhas; não alimenta, não planta, não rega.\n" +
                "Velocidade e colisões iguais aos outros funcionários;\no botão «Trabalho auto» na parte inferior também se aplica.",
                "Цели: все рыболовные сети в сцене\n\n" +
                "· Сеть с рыбой → сбор в рюкзак на 100 ячеек\n" +
                "· Сеть достигла максимума добычи → сразу 1 новая сеть на месте\n" +
                "  (цена магазина списывается, по умолчанию 60 C; сначала ставится новая, потом собирается старая)\n" +
                "· Не хватает монет или рюкзак полон: пропустить без расхода\n\n" +
                "· Общий рюкзак на 100 ячеек и место выгрузки с животноводом/агрономом/садовником\n\n" +
                "Работает только с сетями; не кормит, не сажает, не поливает.\n" +
                "Скорость и коллизии как у других работников;\nпереключатель «Авторабота» внизу действует и на рыбака.",
                "Objetivo: todas las trampas de la escena\n\n" +
                "· Trampa con pez → cosechar en la mochila de 100 espacios\n" +
                "· Trampa en el máximo de cosechas → compra al instante 1 trampa nueva en el sitio\n" +
                "  (descuenta el precio de tienda, 60 C por defecto; coloca la nueva antes de retirar la vieja)\n" +
                "· Sin monedas o mochila llena: omite esa trampa sin consumirla\n\n" +
                "· Comparte mochila de 100 espacios y destino con cuidador/cultivador/trabajador del huerto\n\n" +
                "Solo gestiona trampas; no alimenta, no planta, no riega.\n" +
                "Velocidad y colisiones iguales que otros empleados;\nel botón «Trabajo auto» inferior también se aplica.",
                "Hedefler: sahnedeki tüm ağlar\n\n" +
                "· Balıklı ağ → 100 yuvalı sırt çantasına otomatik toplama\n" +
                "· Ağ maksimum hasada ulaşınca → hemen yerinde\n" +
                "  1 yeni ağ satın al (mağaza fiyatı düşülür,\n" +
                "  varsayılan 60 C/adet; önce yeni ağı koy, sonra eskiyi topla)\n" +
                "· Para yetersiz veya çanta doluysa harcamadan o ağı atla\n\n" +
                "· 100 yuvalı çantayı ve bırakma yerini besleyici/çiftçi/bahçe işçisi ile paylaşır\n\n" +
                "Sadece ağlarla uğraşır; beslemez, ekmez, sulamaz.\n" +
                "Hız ve çarpışma diğer çalışanlarla aynı;\nalttaki «Otomatik çalışma» anahtarı balıkçı için de geçerli.",
                "Цілі: усі рибальські сітки на сцені\n\n" +
                "· Сітка з рибою → збір у рюкзак на 100 місць\n" +
                "· Сітка досягла максимуму зборів → одразу 1 нова сітка на місці\n" +
                "  (ціна магазину списується, за замовчуванням 60 C; спершу нова, потім стара)\n" +
                "· Бракує монет або рюкзак повний: пропустити без витрат\n\n" +
                "· Спільний рюкзак на 100 місць і місце вивантаження з тваринником/агрономом/садівником\n\n" +
                "Працює лише з сітками; не годує, не садить, не поливає.\n" +
                "Швидкість і зіткнення як в інших працівників;\nперемикач «Авторобота» внизу діє й на рибалку.");

            // 种子清单
            Add("panel.list.seeds", "种子（菜农购买列表）", "種子（菜農購買清單）", "Seeds (Gardener shop list)", "Graines (liste du maraîcher)", "Samen (Gärtner-Angebot)", "Semi (listino del giardiniere)", "種（野菜売りの販売リスト）", "씨앗(채소 상인 판매 목록)", "Sementes (lista do horticultor)", "Семена (список садовника)", "Semillas (lista del jardinero)", "Tohumlar (bahçıvan satış listesi)", "Насіння (список садівника)");

            // 果园概况 / 鱼笼概况
            Add("panel.list.species", "物种（拖拽到右侧区域）", "物種（拖曳到右側區域）", "Species (drag to the right)", "Espèces (glisser à droite)", "Tierarten (nach rechts ziehen)", "Specie (trascina a destra)", "種類（右へドラッグ）", "종(오른쪽으로 끌기)", "Espécies (arraste para a direita)", "Виды (перетащите вправо)", "Especies (arrastra a la derecha)", "Türler (sağa sürükle)", "Види (перетягніть праворуч)");
            // Both overview headers are static strings. The live numbers they introduce come from
            // panel.orchard.stats and panel.fisher.stats, which callers must fill through F.
            Add("panel.orchard.overview", "果园概况（随场景实时统计）", "果園概況（隨場景即時統計）", "Orchard overview (live scene stats)", "Aperçu du verger (stats en direct)", "Obstgarten-Übersicht (live)", "Panoramica frutteto (dati live)", "果樹園の概要（リアルタイム集計）", "과수원 현황(실시간 집계)", "Resumo do pomar (tempo real)", "Обзор сада (в реальном времени)", "Resumen del huerto (en vivo)", "Bahçe özeti (canlı)", "Огляд саду (у реальному часі)");
            // The fisher counterpart of the orchard overview header. It has the same shape and no
            // placeholders, so each panel can use the same lookup call for its header.
            Add("panel.fisher.overview", "鱼笼概况（随场景实时统计）", "魚籠概況（隨場景即時統計）", "Trap overview (live scene stats)", "Aperçu des nasses (stats en direct)", "Reusen-Übersicht (live)", "Panoramica nasse (dati live)", "魚かごの概要（リアルタイム集計）", "통발 현황(실시간 집계)", "Resumo das armadilhas (tempo real)", "Обзор сетей (в реальном времени)", "Resumen de trampas (en vivo)", "Ağ özeti (canlı)", "Огляд сіток (у реальному часі)");

            // 畜棚面板
            Add("panel.region.title", "区域简图（已开 / 未开） · 拖拽物种到已开区域", "區域簡圖（已開 / 未開）· 拖曳物種到已開區域", "Area map (open / locked) · drag species to an open area", "Carte des zones (ouvert / verrouillé) · glissez une espèce sur une zone ouverte", "Bereichskarte (offen / gesperrt) · Arten auf offene Bereiche ziehen", "Mappa aree (aperte / bloccate) · trascina specie su un'area aperta", "区域マップ（解放 / 未解放）・解放済み区域へ種をドラッグ", "구역 지도(열림/잠김) · 열린 구역으로 종을 끌기", "Mapa de áreas (aberta / bloqueada) · arraste espécies para uma área aberta", "Карта областей (открыто / закрыто) · перетащите виды в открытую область", "Mapa de zonas (abierta / bloqueada) · arrastra especies a una zona abierta", "Bölge haritası (açık / kilitli) · türleri açık alana sürükleyin", "Карта областей (відкрито / закрито) · перетягніть види у відкриту область");
            // Needs one format argument for the season name. Under English,
            // F("panel.region.season", T("common.allseason")) yields "Area map (open / locked) ·
            // Current season: All seasons". If the same key is read with T instead of F, the
            // literal {0} appears on screen.
            Add("panel.region.season", "区域简图（已开 / 未开） · 当前季节：{0}", "區域簡圖（已開 / 未開）· 當前季節：{0}", "Area map (open / locked) · Current season: {0}", "Carte des zones (ouvert / verrouillé) · Saison actuelle : {0}", "Bereichskarte (offen / gesperrt) · Aktuelle Jahreszeit: {0}", "Mappa aree (aperte / bloccate) · Stagione attuale: {0}", "区域マップ（解放 / 未解放）・現在の季節：{0}", "구역 지도(열림/잠김) · 현재 계절: {0}", "Mapa de áreas (aberta / bloqueada) · Estação atual: {0}", "Карта областей (открыто / закрыто) · Текущий сезон: {0}", "Mapa de zonas (abierta / bloqueada) · Estación actual: {0}", "Bölge haritası (açık / kilitli) · Şu anki mevsim: {0}", "Карта областей (відкрито / закрито) · Поточний сезон: {0}");
            // Legend-style title describing how the barn map is drawn: solid shapes for existing
            // animals, light outlines for planned spots. It is plain text and needs no arguments.
            Add("panel.barn.maptitle", "畜棚地形图（1:1 俯视） · 实心=现有动物 · 浅色描边=待放置位置", "畜棚地形圖（1:1 俯視）· 實心=現有動物 · 淺色描邊=待放置位置", "Barn map (1:1 top-down) · solid = existing animals · light outline = planned spots", "Carte de l'étable (vue de dessus 1:1) · plein = animaux actuels · contour clair = emplacements prévus", "Stallkarte (1:1 von oben) · voll = bestehende Tiere · helle Umrisse = geplante Plätze", "Mappa stalla (1:1 dall'alto) · pieno = animali esistenti · contorno chiaro = posizioni previste", "畜舎マップ（1:1俯瞰）・塗り=既存動物・薄い枠=配置予定", "축사 지도(1:1 평면) · 실선=기존 동물 · 옅은 테두리=배치 예정", "Mapa do estábulo (1:1 de cima) · sólido = animais existentes · contorno claro = vagas previstas", "Карта коровника (1:1 сверху) · заливка = текущие животные · светлый контур = план", "Mapa del establo (1:1 desde arriba) · relleno = animales actuales · contorno claro = plazas previstas", "Ahır haritası (1:1 üstten) · dolu = mevcut hayvanlar · açık çerçeve = planlanan yerler", "Карта корівника (1:1 згори) · заливка = тварини · світлий контур = план");
        // Button label for rearranging the barn. In both Chinese columns the text is the same
        // string.
        Add("panel.barn.relayout", "重新整理畜棚", "重新整理畜棚", "Rearrange barn", "Réorganiser l'étable", "Stall neu anordnen", "Riordina stalla", "畜舎を再配置", "축사 재배치", "Reorganizar estábulo", "Переставить коровник", "Reordenar establo", "Ahırı yeniden düzenle", "Переставити корівник");
        // Each on/off state is its own key instead of one template combined with common.on or
        // common.off. A toggle therefore chooses the key that matches its state, and the two keys
        // of each pair have to be reworded together to stay consistent.
        Add("panel.auto_harvest.on", "自动收获：开", "自動收穫：開", "Auto harvest: ON", "Récolte auto : OUI", "Auto-Ernte: AN", "Raccolta auto: SÌ", "自動収穫：オン", "자동 수확: 켜짐", "Colheita auto: LIGADA", "Автосбор: ВКЛ", "Cosecha auto: SÍ", "Oto hasat: AÇIK", "Автозбір: УВІМК");
        Add("panel.auto_harvest.off", "自动收获：关", "自動收穫：關", "Auto harvest: OFF", "Récolte auto : NON", "Auto-Ernte: AUS", "Raccolta auto: NO", "自動収穫：オフ", "자동 수확: 꺼짐", "Colheita auto: DESLIGADA", "Автосбор: ВЫКЛ", "Cosecha auto: NO", "Oto hasat: KAPALI", "Автозбір: ВИМК");
        // The auto-work pair has the same shape as the auto-harvest pair above it: the label, a
        // colon, then the state. Each language writes its colon in its own style, so French keeps
        // a space before it and the Chinese and Japanese texts use the full-width colon.
        Add("panel.auto_work.on", "自动工作：开", "自動工作：開", "Auto work: ON", "Travail auto : OUI", "Auto-Arbeit: AN", "Lavoro auto: SÌ", "自動作業：オン", "자동 작업: 켜짐", "Trabalho auto: LIGADO", "Авторабота: ВКЛ", "Trabajo auto: SÍ", "Oto çalışma: AÇIK", "Авторобота: УВІМК");
        Add("panel.auto_work.off", "自动工作：关", "自動工作：關", "Auto work: OFF", "Travail auto : NON", "Auto-Arbeit: AUS", "Lavoro auto: NO", "自動作業：オフ", "자동 작업: 꺼짐", "Trabalho auto: DESLIGADO", "Авторабота: ВЫКЛ", "Trabajo auto: NO", "Oto çalışma: KAPALI", "Авторобота: ВИМК");
        // The label ends with its own colon or full-width colon in every language. Whatever is
        // placed after it, such as the room or cellar label, is joined by the caller; this entry
        // has no placeholder to receive it.
        Add("panel.dest.label", "收获后放置：", "收穫後放置：", "Drop-off:", "Destination :", "Ablageziel:", "Destinazione:", "収穫後の搬出先：", "수확 후 보관:", "Destino:", "Куда складывать:", "Destino:", "Bırakma yeri:", "Куди складати:");
        // The room, cellar and locked-cellar labels are separate keys. The locked variant repeats
        // the cellar word followed by a parenthesised note, so the two cellar entries must be
        // edited together when the wording changes.
        Add("panel.dest.room", "房间", "房間", "Room", "Pièce", "Raum", "Stanza", "部屋", "방", "Sala", "Комната", "Habitación", "Oda", "Кімната");
        Add("panel.dest.cellar", "地窖", "地窖", "Cellar", "Cave", "Keller", "Cantina", "地下倉", "지하 저장고", "Adega", "Подвал", "Bodega", "Mahzen", "Підвал");
        Add("panel.dest.cellar_locked", "地窖（未解锁）", "地窖（未解鎖）", "Cellar (locked)", "Cave (verrouillée)", "Keller (gesperrt)", "Cantina (bloccata)", "地下倉（未解放）", "지하 저장고(잠김)", "Adega (bloqueada)", "Подвал (закрыт)", "Bodega (bloqueada)", "Mahzen (kilitli)", "Підвал (закрито)");
        // Two-line hint: \n separates the destination rule from the backpack and cattle notes. The
        // text has no placeholders, so the 100-slot figure and the knife requirement are fixed
        // wording.
        Add("panel.hint.feeder", "收获去向：地窖/房间（未买地窖强制房间）。\n收获物先进 100 格背包，包满先卸货；牛/棕牛可选挤奶或宰杀（宰杀需刀具）。",
            "收穫去向：地窖/房間（未買地窖強制房間）。\n收穫物先進 100 格背包，包滿先卸貨；牛/棕牛可選擠奶或宰殺（宰殺需刀具）。",
            "Drop-off: cellar/room (room only without a cellar).\nHarvests go into the 100-slot backpack first; unload when full. Cows/brown cows can be milked or slaughtered (slaughter needs a knife).",
            "Dépôt : cave/pièce (pièce uniquement sans cave).\nLes récoltes vont d'abord dans le sac de 100 places ; décharger quand il est plein. Vaches/vaches brunes : traire ou abattre (abattage avec couteau).",
            "Ablage: Keller/Raum (ohne Keller nur Raum).\nErnten kommen zuerst in den 100-Platz-Rucksack; entladen, wenn voll. Kühe/braune Kühe: melken oder schlachten (Schlachten braucht Messer).",
            "Destinazione: cantina/stanza (senza cantina solo stanza).\nI raccolti vanno prima nello zaino da 100 posti; scarica quando è pieno. Mucche/vacche brune: mungere o macellare (serve un coltello).",
            "搬出先：地下倉/部屋（地下倉未購入なら部屋のみ）。\n収穫物はまず100枠リュックへ。満杯なら先に降ろします。牛/茶牛は搾乳か屠殺を選択可能（屠殺にはナイフが必要）。",
            "보관지: 지하 저장고/방(지하 저장고가 없으면 방).\n수확물은 먼저 100칸 가방에 들어가며 가득 차면 내립니다. 소/갈색 소는 착유 또는 도축 선택(도축은 칼 필요).",
            "Destino: adega/sala (sem adega, só sala).\nAs colheitas vão primeiro para a mochila de 100 espaços; descarregue quando encher. Vacas/vacas castanhas: ordenhar ou abater (abate precisa de faca).",
            "Куда: подвал/комната (без подвала только комната).\nУрожай сначала идёт в рюкзак на 100 ячеек; при заполнении выгрузите. Коров/бурых коров можно доить или забивать (для забоя нужен нож).",
            "Destino: bodega/habitación (sin bodega solo habitación).\nLa cosecha va primero a la mochila de 100 espacios; descarga al llenarse. Vacas/vacas marrones: ordeñar o sacrificar (sacrificio con cuchillo).",
            "Bırakma yeri: mahzen/oda (mahzen yoksa sadece oda).\nHasatlar önce 100 yuvalı çantaya girer; dolunca boşaltın. İnek/kahverengi inek: sağma veya kesim (kesim için bıçak gerekir).",
            "Куди: підвал/кімната (без підвалу лише кімната).\nВрожай спершу йде в рюкзак на 100 місць; при заповненні вивантажте. Корів/бурих корів можна доїти або забивати (для забою потрібен ніж).");
        // A shorter variant of the feeder hint, without the milking and slaughter note. The shared
        // first line is duplicated in every language, not referenced, so a change to one hint does
        // not reach the other.
        Add("panel.hint.other", "收获去向：地窖/房间（未买地窖强制房间）。\n收获物先进 100 格背包，包满先卸货到所选去向。",
            "收穫去向：地窖/房間（未買地窖強制房間）。\n收穫物先進 100 格背包，包滿先卸貨到所選去向。",
            "Drop-off: cellar/room (room only without a cellar).\nHarvests go into the 100-slot backpack first; unload to the selected destination when full.",
            "Dépôt : cave/pièce (pièce uniquement sans cave).\nLes récoltes vont d'abord dans le sac de 100 places ; décharger vers la destination choisie quand il est plein.",
            "Ablage: Keller/Raum (ohne Keller nur Raum).\nErnten kommen zuerst in den 100-Platz-Rucksack; bei Voll zur gewählten Ablage entladen.",
            "Destinazione: cantina/stanza (senza cantina solo stanza).\nI raccolti vanno prima nello zaino da 100 posti; scarica nella destinazione scelta quando è pieno.",
            "搬出先：地下倉/部屋（地下倉未購入なら部屋のみ）。\n収穫物はまず100枠リュックへ。満杯なら選択した搬出先へ降ろします。",
            "보관지: 지하 저장고/방(지하 저장고가 없으면 방).\n수확물은 먼저 100칸 가방에 들어가며 가득 차면 선택한 보관지로 내립니다.",
            "Destino: adega/sala (sem adega, só sala).\nAs colheitas vão primeiro para a mochila de 100 espaços; descarregue no destino escolhido quando encher.",
            "Куда: подвал/комната (без подвала только комната).\nУрожай сначала идёт в рюкзак на 100 ячеек; при заполнении выгрузите в выбранное место.",
            "Destino: bodega/habitación (sin bodega solo habitación).\nLa cosecha va primero a la mochila de 100 espacios; descarga en el destino elegido al llenarse.",
            "Bırakma yeri: mahzen/oda (mahzen yoksa sadece oda).\nHasatlar önce 100 yuvalı çantaya girer; dolunca seçilen yere boşaltın.",
            "Куди: підвал/кімната (без підвалу лише кімната).\nВрожай спершу йде в рюкзак на 100 місць; при заповненні вивантажте у вибране місце.");
        // A plain notice with no arguments. Nothing in this class checks host status; it only
        // supplies the words.
        Add("panel.hint.readonly", "仅主机可修改配置（当前为只读）。",
            "僅主機可修改設定（目前為唯讀）。",
            "Only the host can edit settings (read-only now).",
            "Seul l'hôte peut modifier les réglages (lecture seule).",
            "Nur der Host kann Einstellungen ändern (schreibgeschützt).",
            "Solo l'host può modificare (sola lettura).",
            "ホストのみ設定変更可能です（現在は読み取り専用）。",
            "호스트만 설정을 변경할 수 있습니다(현재 읽기 전용).",
            "Só o host pode alterar (somente leitura).",
            "Изменять может только хост (только чтение).",
            "Solo el anfitrión puede editar (solo lectura).",
            "Sadece sunucu değiştirebilir (salt okunur).",
            "Змінювати може лише хост (лише читання).");
        // The configuration path is spelled out in all thirteen translations. Nothing here builds
        // or checks the path, so renaming the file or folder means editing every one of these
        // strings.
        Add("panel.configpath", "配置保存于 BepInEx/config/OldMarketAutomation.config.json",
            "設定儲存於 BepInEx/config/OldMarketAutomation.config.json",
            "Config saved to BepInEx/config/OldMarketAutomation.config.json",
            "Config enregistrée dans BepInEx/config/OldMarketAutomation.config.json",
            "Konfiguration gespeichert unter BepInEx/config/OldMarketAutomation.config.json",
            "Config salvata in BepInEx/config/OldMarketAutomation.config.json",
            "設定は BepInEx/config/OldMarketAutomation.config.json に保存",
            "설정 저장 위치: BepInEx/config/OldMarketAutomation.config.json",
            "Config salva em BepInEx/config/OldMarketAutomation.config.json",
            "Конфигурация сохраняется в BepInEx/config/OldMarketAutomation.config.json",
            "Configuración guardada en BepInEx/config/OldMarketAutomation.config.json",
            "Ayarlar BepInEx/config/OldMarketAutomation.config.json dosyasına kaydedilir",
            "Налаштування зберігаються у BepInEx/config/OldMarketAutomation.config.json");
        // Takes two arguments: {0} is the shortfall and {1} the total. Under English,
        // F("panel.overcap", 3, 20) gives "Over capacity: short 3 (20 total). Reduce counts or
        // change species manually." With only one argument, string.Format throws on {1}, and F
        // then returns the template with both placeholders still in braces.
        Add("panel.overcap", "超容：缺 {0}（共 {1} 只）。请手动减少数量或调整动物种类。",
            "超容：缺 {0}（共 {1} 隻）。請手動減少數量或調整動物種類。",
            "Over capacity: short {0} ({1} total). Reduce counts or change species manually.",
            "Surcapacité : manque {0} ({1} au total). Réduisez les quantités ou changez d'espèces.",
            "Überkapazität: fehlen {0} ({1} gesamt). Mengen oder Tierarten von Hand ändern.",
            "Oltre capacità: mancano {0} ({1} totali). Riduci manualmente quantità o specie.",
            "容量超過：不足 {0}（計 {1} 匹）。数量を減らすか種類を調整してください。",
            "용량 초과: 부족 {0}(총 {1}마리). 수량을 줄이거나 종을 조정하세요.",
            "Acima da capacidade: faltam {0} ({1} no total). Reduza quantidades ou troque as espécies.",
            "Переполнение: не хватает {0} (всего {1}). Уменьшите количество или измените виды.",
            "Sobre capacidad: faltan {0} ({1} en total). Reduce cantidades o cambia especies.",
            "Kapasite aşımı: eksik {0} (toplam {1}). Sayıları azaltın veya türleri değiştirin.",
            "Перевищення: бракує {0} (усього {1}). Зменшіть кількість або змініть види.");
        // The header for the animal-handling options. The parenthesised note about knives and the
        // animal market is part of every translation, so it appears wherever this key is shown.
        Add("panel.modes.title", "动物处理方式（宰杀需刀具，动物市场可购买）", "動物處理方式（宰殺需刀具，動物市場可購買）", "Animal handling (slaughter needs a knife; buy one at the animal market)", "Traitement des animaux (abattage : couteau ; achetable au marché aux animaux)", "Tierverarbeitung (Schlachten braucht Messer; im Tiermarkt kaufbar)", "Gestione animali (macellazione con coltello; acquistabile al mercato animali)", "動物の扱い（屠殺はナイフが必要、動物市場で購入可）", "동물 처리 방식(도축은 칼 필요, 동물 시장에서 구매 가능)", "Tratamento dos animais (abate precisa de faca; compre no mercado de animais)", "Обработка животных (забой требует ножа; купите на рынке животных)", "Trato de animales (sacrificio con cuchillo; se compra en el mercado de animales)", "Hayvan işleme (kesim için bıçak gerekir; hayvan pazarından alınır)", "Обробка тварин (забій потребує ножа; купіть на ринку тварин)");
        // The slaughter and harvest option labels form a pair of choices under the handling
        // header. Neither takes arguments.
        Add("panel.modes.slaughter", "宰杀（得肉）", "宰殺（得肉）", "Slaughter (get meat)", "Abattre (viande)", "Schlachten (Fleisch)", "Macella (carne)", "屠殺（肉を入手）", "도축(고기 획득)", "Abater (carne)", "Забить (мясо)", "Sacrificar (carne)", "Kes (et)", "Забити (м'ясо)");
        Add("panel.modes.harvest", "收获牛奶/产品", "收穫牛奶/產品", "Harvest milk/products", "Produire lait/produits", "Milch/Produkte ernten", "Raccogli latte/prodotti", "牛乳・製品を収穫", "우유/제품 수확", "Colher leite/produtos", "Собирать молоко/продукцию", "Ordeñar/productos", "Süt/ürün topla", "Збирати молоко/продукцію");
        // Shown in place of the options when no species qualifies. Each translation carries its
        // own parentheses, so the caller does not need to add them.
        Add("panel.modes.none", "（当前没有可宰杀的动物物种）", "（目前沒有可宰殺的動物物種）", "(No animals available for slaughter)", "(Aucun animal disponible pour l'abattage)", "(Derzeit keine schlachtbaren Tiere)", "(Nessun animale disponibile per la macellazione)", "（現在屠殺可能な動物種はいません）", "(현재 도축 가능한 동물 종이 없습니다)", "(Nenhum animal disponível para abate)", "(Нет животных, доступных для забоя)", "(No hay animales disponibles para sacrificio)", "(Şu anda kesilebilecek hayvan türü yok)", "(Немає тварин, доступних для забою)");
            // Takes seven arguments, {0} to {6}, in this order: season name, total trees, ripe
            // trees, trees needing water, hive count, hives with honey, and the auto-harvest
            // state. For example, F(key, "Summer", 12, 3, 5, 4, 2, T("common.on")) under English
            // starts "Current season: Summer" and puts "Fruit trees: 12 (ripe 3 · need water 5)"
            // on the next line. Passing fewer than seven arguments makes string.Format throw, and
            // F returns the raw template.
            Add("panel.orchard.stats",
                "当前季节：{0}\n果树总数：{1}（成熟可收 {2} · 待浇水 {3}）\n蜂箱总数：{4}（可收蜂蜜 {5}）\n\n自动收获：{6}\n果农员会优先收获成熟果树/蜂箱，其次给未浇水且当季可生长的果树浇水（非当季跳过）。\n库存不足时先搬回存储处卸货，再继续回来收获。\n不执行补货/补种/买卖。",
                "當前季節：{0}\n果樹總數：{1}（成熟可收 {2} · 待澆水 {3}）\n蜂箱總數：{4}（可收蜂蜜 {5}）\n\n自動收穫：{6}\n果農員會優先收穫成熟果樹/蜂箱，其次給未澆水且當季可生長的果樹澆水（非當季跳過）。\n庫存不足時先搬回儲存處卸貨，再繼續回來收穫。\n不執行補貨/補種/買賣。",
                "Current season: {0}\nFruit trees: {1} (ripe {2} · need water {3})\nBeehives: {4} (honey ready {5})\n\nAuto harvest: {6}\nThe orchard worker harvests ripe trees/hives first, then waters unwatered in-season trees (out-of-season skipped).\nWhen the backpack is full, unload at storage first, then return.\nNo restocking, replanting or trading.",
                "Saison actuelle : {0}\nArbres fruitiers : {1} (mûrs {2} · à arroser {3})\nRuches : {4} (miel prêt {5})\n\nRécolte auto : {6}\nL'ouvrier récolte d'abord les arbres/ruches mûrs, puis arrose les arbres de saison non arrosés (hors saison ignorés).\nSac plein : décharger au stockage puis revenir.\nAucun réapprovisionnement, replantation ni commerce.",
                "Aktuelle Jahreszeit: {0}\nObstbäume: {1} (reif {2} · zu wässern {3})\nBienenstöcke: {4} (Honig bereit {5})\n\nAuto-Ernte: {6}\nDer Arbeiter erntet zuerst reife Bäume/Stöcke und gießt dann ungewässerte Bäume der Saison (außerhalb der Saison übersprungen).\nRucksack voll: erst zur Lagerung entladen, dann zurück.\nKein Nachschub, Nachpflanzen oder Handel.",
                "Stagione attuale: {0}\nAlberi da frutto: {1} (maturi {2} · da annaffiare {3})\nAlveari: {4} (miele pronto {5})\n\nRaccolta auto: {6}\nIl lavoratore raccoglie prima alberi/alveari maturi, poi annaffia gli alberi di stagione non annaffiati (fuori stagione ignorati).\nZaino pieno: scarica al deposito e poi torna.\nNessun rifornimento, ripiantamento o commercio.",
                "現在の季節：{0}\n果樹：{1}（収穫可 {2}・水やり待ち {3}）\n養蜂箱：{4}（蜂蜜可 {5}）\n\n自動収穫：{6}\n果樹園係は成熟した果樹/巣箱を優先して収穫し、次に旬の未水やり果樹へ水をやります（旬外はスキップ）。\nリュックが満杯なら保管場所へ降ろしてから戻ります。\n補充・植え替え・売買は行いません。",
                "현재 계절: {0}\n과일나무: {1}(수확 가능 {2} · 물주기 필요 {3})\n벌통: {4}(꿀 수확 가능 {5})\n\n자동 수확: {6}\n과수원 관리인은 익은 나무/벌통을 먼저 수확하고, 제철인 미급수 나무에 물을 줍니다(제철 외 건너뜀).\n가방이 가득 차면 보관지에 내린 뒤 돌아옵니다.\n보충·재식·거래는 하지 않습니다.",
                "Estação atual: {0}\nÁrvores frutíferas: {1} (maduras {2} · precisam de rega {3})\nColmeias: {4} (mel pronto {5})\n\nColheita auto: {6}\nO trabalhador colhe árvores/colmeias maduras primeiro e rega árvores da estação sem rega (fora da estação ignoradas).\nMochila cheia: descarregue no armazenamento e volte.\nSem reposição, replantio ou comércio.",
                "Текущий сезон: {0}\nФруктовые деревья: {1} (созрели {2} · нужен полив {3})\nУльи: {4} (мёд готов {5})\n\nАвтосбор: {6}\nСадовник сначала собирает урожай со зрелых деревьев/ульев, затем поливает немытые деревья в сезон (вне сезона пропускает).\nЕсли рюкзак полон, сначала выгружает на склад и возвращается.\nБез пополнения, подсадки и торговли.",
                "Estación actual: {0}\nÁrboles frutales: {1} (maduros {2} · sin regar {3})\nColmenas: {4} (miel lista {5})\n\nCosecha auto: {6}\nEl trabajador cosecha primero árboles/colmenas maduros y luego riega los árboles de temporada sin regar (fuera de temporada se omiten).\nMochila llena: descarga en el almacén y vuelve.\nSin reposición, replantación ni comercio.",
                "Şu anki mevsim: {0}\nMeyve ağaçları: {1} (olgun {2} · sulanacak {3})\nKovanlar: {4} (bal hazır {5})\n\nOto hasat: {6}\nBahçe işçisi önce olgun ağaç/kovanları toplar, sonra mevsimindeki susuz ağaçları sular (mevsim dışı atlanır).\nÇanta doluysa önce depoya boşaltır ve döner.\nStoklama, yeniden ekim veya ticaret yok.",
                "Поточний сезон: {0}\nФруктові дерева: {1} (стиглі {2} · потрібен полив {3})\nВулики: {4} (мед готовий {5})\n\nАвтозбір: {6}\nСадівник спершу збирає стиглі дерева/вулики, потім поливає немиті дерева в сезон (поза сезоном пропускає).\nЯкщо рюкзак повний, спершу вивантажує на склад і повертається.\nБез поповнення, підсадки й торгівлі.");
            // Takes six arguments. {0} to {2} are trap counts, {3} is the unit price, {4} is the
            // auto-harvest state and {5} is the amount deducted per replacement. For example,
            // F(key, 8, 5, 3, 60, T("common.off"), 60) produces "Fish traps: 8 (fish ready 5 ·
            // empty 3)" and "Trap price: 60 C". Because F formats with the invariant culture, a
            // fractional price such as 60.5 prints with a dot in every language.
            Add("panel.fisher.stats",
                "鱼笼总数：{0}（有鱼可收 {1} · 空 {2}）\n鱼笼单价：{3} C（用尽后原地购买补充）\n\n自动收获：{4}\n渔夫会优先收获有鱼且背包能放下的鱼笼；每次收获得到鱼笼里的鱼（成本按基础价/最大收获次数计算）。\n收满最大次数后原地扣除 {5} C 并补 1 个新鱼笼（先放新笼再收旧笼）。\n金币不足或背包放不下时跳过该鱼笼、不消耗；背包放不下时先去配置去向卸货；\n不处理喂养、种植、果树与蜂箱。",
                "魚籠總數：{0}（有魚可收 {1} · 空 {2}）\n魚籠單價：{3} C（用盡後原地購買補充）\n\n自動收穫：{4}\n漁夫會優先收穫有魚且背包能放下的魚籠；每次收穫得到魚籠裡的魚（成本按基礎價/最大收穫次數計算）。\n收滿最大次數後原地扣除 {5} C 並補 1 個新魚籠（先放新籠再收舊籠）。\n金幣不足或背包放不下時跳過該魚籠、不消耗；背包放不下時先去設定去向卸貨；\n不處理餵養、種植、果樹與蜂箱。",
                "Fish traps: {0} (fish ready {1} · empty {2})\nTrap price: {3} C (bought in place when used up)\n\nAuto harvest: {4}\nThe fisher harvests traps with fish that fit in the backpack; each harvest collects the trap's fish (cost = base price / max harvests).\nAfter max harvests, deducts {5} C and adds 1 new trap in place (new trap first, then old).\nIf coins are short or the backpack is full, that trap is skipped without consuming; unload to the destination first when full.\nDoes not feed, plant, or handle fruit trees/beehives.",
                "Nasses : {0} (poissons prêts {1} · vides {2})\nPrix nasse : {3} C (achat sur place une fois usée)\n\nRécolte auto : {4}\nLe pêcheur récolte les nasses avec poisson qui tiennent dans le sac ; chaque récolte donne le poisson de la nasse (coût = prix de base / récoltes max).\nAprès le max, déduit {5} C et ajoute 1 nasse neuve sur place (nouvelle avant l'ancienne).\nPièces insuffisantes ou sac plein : nasse ignorée sans consommation ; si plein, décharger d'abord vers la destination.\nNe nourrit pas, ne plante pas, ne gère ni arbres ni ruches.",
                "Fischreusen: {0} (Fisch bereit {1} · leer {2})\nReusenpreis: {3} C (am Ort gekauft, wenn verbraucht)\n\nAuto-Ernte: {4}\nDer Fischer erntet Reusen mit Fisch, die in den Rucksack passen; jede Ernte gibt den Fisch der Reuse (Kosten = Basispreis / max. Ernten).\nNach max. Ernten werden {5} C abgezogen und 1 neue Reuse am Ort gesetzt (neue zuerst, dann alte).\nZu wenig Münzen oder Rucksack voll: Reuse ohne Verbrauch überspringen; bei vollem Rucksack erst zur Ablage entladen.\nFüttert nicht, pflanzt nicht, behandelt keine Bäume/Stöcke.",
                "Nasse: {0} (pesci pronti {1} · vuote {2})\nPrezzo nassa: {3} C (acquistata sul posto quando esaurita)\n\nRaccolta auto: {4}\nIl pescatore raccoglie le nasse con pesce che entrano nello zaino; ogni raccolta dà il pesce della nassa (costo = prezzo base / raccolte max).\nDopo il max, detrae {5} C e aggiunge 1 nassa nuova sul posto (prima la nuova, poi la vecchia).\nMonete insufficienti o zaino pieno: nassa saltata senza consumarla; se pieno, prima scarica nella destinazione.\nNon nutre, non pianta, non gestisce alberi o alveari.",
                "魚かご：{0}（収穫可 {1}・空 {2}）\n魚かご単価：{3} C（使い切るとその場で補充購入）\n\n自動収穫：{4}\n漁師は魚がありリュックに入れられる魚かごを優先して収穫します。収穫ごとに魚かごの魚を取得（コストは基礎価格/最大収穫回数）。\n最大回数後はその場で {5} C を差し引き、新しい魚かごを1個追加（新しいかごを置いてから古いかごを回収）。\nコイン不足や満杯ならその魚かごを消費せずスキップ。満杯時は先に選択先へ降ろします。\n餌やり・植栽・果樹・巣箱は扱いません。",
                "통발: {0}(물고기 있음 {1} · 비어 있음 {2})\n통발 가격: {3} C(다 쓰면 그 자리에서 구매 보충)\n\n자동 수확: {4}\n어부는 물고기가 있고 가방에 들어가는 통발을 우선 수확합니다. 수확 시 통발의 물고기를 얻음(비용=기본가/최대 수확 횟수).\n최대 횟수 후 {5} C를 차감하고 새 통발 1개를 추가(새 통발 먼저 설치, 기존 통발 수거).\n코인 부족 또는 가방 가득 차면 소비 없이 건너뜀; 가득 차면 먼저 보관지에 내립니다.\n먹이 주기·심기·과일나무·벌통은 처리하지 않습니다.",
                "Armadilhas: {0} (peixes prontos {1} · vazias {2})\nPreço da armadilha: {3} C (comprada no local quando esgotada)\n\nColheita auto: {4}\nO pescador colhe armadilhas com peixe que cabem na mochila; cada colheita rende o peixe da armadilha (custo = preço base / colheitas máx.).\nApós o máximo, deduz {5} C e adiciona 1 armadilha nova no local (nova antes da antiga).\nMoedas insuficientes ou mochila cheia: armadilha ignorada sem consumir; se cheia, descarregue primeiro no destino.\nNão alimenta, não planta, não cuida de árvores/colmeias.",
                "Сети: {0} (рыба готова {1} · пусто {2})\nЦена сети: {3} C (покупается на месте, когда изношена)\n\nАвтосбор: {4}\nРыбак собирает сети с рыбой, которые влезают в рюкзак; каждый сбор даёт рыбу из сети (стоимость = базовая цена / макс. сборы).\nПосле максимума списывается {5} C и ставится 1 новая сеть на месте (сначала новая, затем старая).\nНе хватает монет или рюкзак полон: сеть пропускается без расхода; если полон, сначала выгрузите в место назначения.\nНе кормит, не сажает, не обрабатывает деревья/ульи.",
                "Trampas: {0} (peces listos {1} · vacías {2})\nPrecio trampa: {3} C (se compra en el sitio al agotarse)\n\nCosecha auto: {4}\nEl pescador cosecha trampas con peces que caben en la mochila; cada cosecha da el pez de la trampa (coste = precio base / cosechas máx.).\nTras el máximo, resta {5} C y añade 1 trampa nueva en el sitio (nueva antes que la vieja).\nSin monedas o mochila llena: trampa omitida sin consumir; si está llena, descarga primero en el destino.\nNo alimenta, no planta, no trata árboles ni colmenas.",
                "Ağlar: {0} (balık hazır {1} · boş {2})\nAğ fiyatı: {3} C (tükenince yerinde satın alınır)\n\nOto hasat: {4}\nBalıkçı, çantaya sığan balıklı ağları öncelikle toplar; her hasat ağdaki balığı verir (maliyet = taban fiyat / maks. hasat).\nMaksimumdan sonra {5} C düşülür ve yerinde 1 yeni ağ eklenir (önce yeni ağ, sonra eski).\nPara yetersiz veya çanta doluysa ağ harcamadan atlanır; doluysa önce bırakma yerine boşaltın.\nBeslemez, ekmez, ağaç/kovanla ilgilenmez.",
                "Сітки: {0} (риба готова {1} · порожньо {2})\nЦіна сітки: {3} C (купується на місці, коли зношена)\n\nАвтозбір: {4}\nРибалка збирає сітки з рибою, що вміщується в рюкзак; кожен збір дає рибу зі сітки (вартість = базова ціна / макс. збори).\nПісля максимуму списується {5} C і ставиться 1 нова сітка на місці (спершу нова, потім стара).\nБракує монет або рюкзак повний: сітка пропускається без витрат; якщо повний, спершу вивантажте в місце призначення.\nНе годує, не садить, не обробляє дерева/вулики.");
            // A season label meant to fill a season slot such as {0} of panel.region.season or
            // panel.orchard.stats. It can be passed there as the result of T.
            Add("common.allseason", "全季", "全季", "All seasons", "Toutes saisons", "Ganzjährig", "Tutte le stagioni", "通年", "전 계절", "Todas as estações", "Все сезоны", "Todas las estaciones", "Tüm mevsimler", "Усі сезони");
            // Bare on/off words without a label, suited to the state slots {6} of
            // panel.orchard.stats and {4} of panel.fisher.stats. French uses OUI/NON here, which
            // matches the wording of the full auto_harvest and auto_work keys.
            Add("common.on", "开", "開", "ON", "OUI", "AN", "SÌ", "オン", "켜짐", "LIGADO", "ВКЛ", "SÍ", "AÇIK", "УВІМК");
            Add("common.off", "关", "關", "OFF", "NON", "AUS", "NO", "オフ", "꺼짐", "DESLIGADO", "ВЫКЛ", "NO", "KAPALI", "ВИМК");
            // Takes two arguments, the seed name and the number of days. Under English,
            // F("panel.seed.info", "Wheat", 4) returns "Wheat · 4d to mature". Under Simplified
            // Chinese the same call returns the name, the separator, then 4 followed by the days
            // suffix.
            Add("panel.seed.info", "{0} · {1}天成熟", "{0} · {1}天成熟", "{0} · {1}d to mature", "{0} · {1} j pour mûrir", "{0} · {1} T. bis reif", "{0} · {1}g alla maturazione", "{0}・成熟まで{1}日", "{0} · {1}일 후 성숙", "{0} · {1}d até amadurecer", "{0} · {1} дн. до созревания", "{0} · {1} d para madurar", "{0} · {1} günde olgunlaşır", "{0} · {1} дн. до стиглості");
            // Takes one number. F("panel.cells", 16) gives "16 cells" under English. The word is
            // fixed text in each language, so the count does not change its form.
            Add("panel.cells", "{0}格", "{0}格", "{0} cells", "{0} cases", "{0} Felder", "{0} celle", "{0}マス", "{0}칸", "{0} células", "{0} клеток", "{0} celdas", "{0} hücre", "{0} клітинок");
            // Shown when a scene has no areas. The two "no areas found" keys are separate entries,
            // and neither takes arguments.
            Add("panel.noarea", "场景中未找到区域（请先进入市场地图）", "場景中未找到區域（請先進入市場地圖）", "No areas found in this scene (enter the market map first).", "Aucune zone trouvée (entrez d'abord dans la carte du marché).", "Keine Bereiche gefunden (betreten Sie zuerst die Marktkarte).", "Nessuna area trovata (entra prima nella mappa del mercato).", "シーンに区域が見つかりません（先に市場マップへ入ってください）。", "씬에서 구역을 찾을 수 없습니다(먼저 시장 지도로 들어가세요).", "Nenhuma área encontrada (entre primeiro no mapa do mercado).", "Области не найдены (сначала войдите на карту рынка).", "No se encontraron zonas (entra primero al mapa del mercado).", "Sahnede bölge bulunamadı (önce pazar haritasına girin).", "Області не знайдено (спершу зайдіть на карту ринку).");
            // Takes one count, which is shown after a literal plus sign. For example,
            // F("panel.moreareas", 3) gives "+3 areas not shown".
            Add("panel.moreareas", "+{0} 个区域未显示", "+{0} 個區域未顯示", "+{0} areas not shown", "+{0} zones non affichées", "+{0} Bereiche nicht angezeigt", "+{0} aree non mostrate", "+{0} 区域は非表示", "+{0}개 구역 숨김", "+{0} áreas não exibidas", "+{0} областей скрыто", "+{0} zonas no mostradas", "+{0} bölge gösterilmiyor", "+{0} областей не показано");
            Add("panel.nobarn", "场景中未找到畜棚区域（请先进入市场地图）", "場景中未找到畜棚區域（請先進入市場地圖）", "No barn areas found in this scene (enter the market map first).", "Aucune zone d'étable trouvée (entrez d'abord dans la carte du marché).", "Keine Stallbereiche gefunden (betreten Sie zuerst die Marktkarte).", "Nessuna area della stalla trovata (entra prima nella mappa del mercato).", "シーンに畜舎区域が見つかりません（先に市場マップへ入ってください）。", "씬에서 축사 구역을 찾을 수 없습니다(먼저 시장 지도로 들어가세요).", "Nenhuma área de estábulo encontrada (entre primeiro no mapa do mercado).", "Области коровника не найдены (сначала войдите на карту рынка).", "No se encontraron zonas de establo (entra primero al mapa del mercado).", "Sahnede ahır bölgesi bulunamadı (önce pazar haritasına girin).", "Області корівника не знайдено (спершу зайдіть на карту ринку).");
            // {0} is the pixel scale for one metre. It is formatted with the invariant culture, so
            // a value of 12.5 shows as "12.5" in every language. A format item such as {0:0.#} can
            // replace {0} in all thirteen strings to limit decimals. The metre unit and the ≈ sign
            // are identical across translations.
            Add("panel.barn.legend", "1m ≈ {0}px  ·  矩形为实际占地  ·  灰底=未解锁  ·  拖物种到已开区域加入计划",
                "1m ≈ {0}px  ·  矩形為實際佔地  ·  灰底=未解鎖  ·  拖物種到已開區域加入計畫",
                "1m ≈ {0}px  ·  rectangles = actual footprint  ·  grey = locked  ·  drag species onto an open area to plan",
                "1m ≈ {0}px  ·  rectangles = emprise réelle  ·  gris = verrouillé  ·  glissez une espèce sur une zone ouverte pour planifier",
                "1m ≈ {0}px  ·  Rechtecke = tatsächliche Fläche  ·  grau = gesperrt  ·  Arten auf offene Bereiche ziehen zum Planen",
                "1m ≈ {0}px  ·  rettangoli = ingombro reale  ·  grigio = bloccato  ·  trascina specie su un'area aperta per pianificare",
                "1m ≈ {0}px ・四角形=実際の占有面積 ・灰色=未解放 ・種を解放済み区域へドラッグして計画",
                "1m ≈ {0}px · 사각형=실제 점유 면적 · 회색=잠김 · 열린 구역으로 종을 끌어 계획",
                "1m ≈ {0}px  ·  retângulos = área real  ·  cinza = bloqueado  ·  arraste espécies para uma área aberta para planejar",
                "1m ≈ {0}px  ·  прямоугольники = реальная площадь  ·  серый = закрыто  ·  перетащите виды в открытую область для плана",
                "1m ≈ {0}px  ·  rectángulos = área real  ·  gris = bloqueado  ·  arrastra especies a una zona abierta para planificar",
                "1m ≈ {0}px  ·  dikdörtgenler = gerçek alan  ·  gri = kilitli  ·  planlamak için türleri açık alana sürükleyin",
                "1m ≈ {0}px  ·  прямокутники = реальна площа  ·  сірий = закрито  ·  перетягніть види у відкриту область для плану");
            // Short status words used for area states. They appear alongside the locked/open
            // wording inside panel.region.title, but as separate keys.
            Add("status.open", "已开", "已開", "Open", "Ouvert", "Offen", "Aperta", "解放済み", "열림", "Aberta", "Открыто", "Abierta", "Açık", "Відкрито");
            Add("status.locked", "未开", "未開", "Locked", "Verrouillé", "Gesperrt", "Bloccata", "未解放", "잠김", "Bloqueada", "Закрыто", "Bloqueada", "Kilitli", "Закрито");
            // {0} is the number of existing animals. Several European translations are abbreviated
            // because of limited space, and the abbreviation is literal text.
            Add("panel.existing", "现有 {0} 只", "現有 {0} 隻", "{0} now", "{0} prés.", "{0} da", "{0} ora", "現在{0}匹", "현재 {0}마리", "{0} agora", "Сейчас {0}", "{0} ahora", "Şu an {0}", "Зараз {0}");
            Add("panel.placed.title", "已放置动物数量", "已放置動物數量", "Placed animals", "Animaux placés", "Platzierte Tiere", "Animali piazzati", "配置済みの動物", "배치된 동물", "Animais colocados", "Размещённые животные", "Animales colocados", "Yerleştirilen hayvanlar", "Розміщені тварини");
            // In most non-Asian columns the whole template is just "{0}". F therefore returns only
            // the formatted number, while T would return the literal "{0}". Only the Chinese,
            // Japanese and Korean columns append a counter word.
            Add("panel.placed.count", "{0} 只", "{0} 隻", "{0}", "{0}", "{0}", "{0}", "{0}匹", "{0}마리", "{0}", "{0}", "{0}", "{0}", "{0}");
            // Plain text for a locked area; the expansion it mentions is wording only. The key
            // takes no arguments.
            Add("panel.locked", "未解锁（购买扩展后开放）", "未解鎖（購買擴充後開放）", "Locked (buy the expansion to open)", "Verrouillé (achetez l'extension)", "Gesperrt (Erweiterung kaufen)", "Bloccata (acquista l'espansione)", "未解放（拡張を購入すると開放）", "잠김(확장 구매 시 열림)", "Bloqueada (compre a expansão)", "Закрыто (купите расширение)", "Bloqueada (compra la expansión)", "Kilitli (geliştirme satın alın)", "Закрито (купіть розширення)");
            Add("panel.dragfrom", "从左侧拖入物种", "從左側拖入物種", "Drag species from the left", "Glissez une espèce depuis la gauche", "Arten von links ziehen", "Trascina specie da sinistra", "左から種をドラッグ", "왼쪽에서 종을 끌어오기", "Arraste espécies da esquerda", "Перетащите виды слева", "Arrastra especies desde la izquierda", "Soldan tür sürükleyin", "Перетягніть види ліворуч");
            // Takes one count and follows the same pattern as panel.moreareas.
            // F("panel.morespecies", 5) gives "+5 more not listed".
            Add("panel.morespecies", "+{0} 种未列出", "+{0} 種未列出", "+{0} more not listed", "+{0} autres non listés", "+{0} weitere nicht gelistet", "+{0} altre non elencate", "+{0} 種類は非表示", "+{0}종 더 있음", "+{0} não listadas", "+{0} видов скрыто", "+{0} no listadas", "+{0} tür listelenmiyor", "+{0} видів не показано");
            Add("panel.drop", "拖入物种", "拖入物種", "Drop species here", "Déposer une espèce", "Arten hier ablegen", "Rilascia specie", "種をドロップ", "여기에 종 놓기", "Solte espécies aqui", "Перетащите вид сюда", "Suelta especies aquí", "Türü buraya bırakın", "Перетягніть вид сюди");
            // Both unknown-item entries take one argument, which is shown after #. For example,
            // F("panel.unknown_area", 7) gives "Unknown area #7".
            Add("panel.unknown_animal", "未知动物 #{0}", "未知動物 #{0}", "Unknown animal #{0}", "Animal inconnu #{0}", "Unbekanntes Tier #{0}", "Animale sconosciuto #{0}", "不明な動物 #{0}", "알 수 없는 동물 #{0}", "Animal desconhecido #{0}", "Неизвестное животное #{0}", "Animal desconocido #{0}", "Bilinmeyen hayvan #{0}", "Невідома тварина #{0}");
            Add("panel.unknown_area", "未知区域 #{0}", "未知區域 #{0}", "Unknown area #{0}", "Zone inconnue #{0}", "Unbekannter Bereich #{0}", "Area sconosciuta #{0}", "不明なエリア #{0}", "알 수 없는 구역 #{0}", "Área desconhecida #{0}", "Неизвестная область #{0}", "Zona desconocida #{0}", "Bilinmeyen alan #{0}", "Невідома область #{0}");
            // The three area names take a level number in {0}. F("area.farm", 2) gives "Farm Lv2"
            // under English and "Champ Nv2" under French. The level abbreviation itself is
            // translated text.
            Add("area.barn", "畜棚Lv{0}", "畜棚Lv{0}", "Barn Lv{0}", "Étable Nv{0}", "Stall St.{0}", "Stalla Lv{0}", "畜舎Lv{0}", "축사 Lv{0}", "Estábulo Nv{0}", "Коровник ур.{0}", "Establo Nv{0}", "Ahır Sv{0}", "Корівник ур.{0}");
            Add("area.farm", "农田Lv{0}", "農田Lv{0}", "Farm Lv{0}", "Champ Nv{0}", "Feld St.{0}", "Campi Lv{0}", "農地Lv{0}", "농지 Lv{0}", "Lavoura Nv{0}", "Поле ур.{0}", "Campo Nv{0}", "Tarla Sv{0}", "Поле ур.{0}");
            Add("area.greenhouse", "温室Lv{0}", "溫室Lv{0}", "Greenhouse Lv{0}", "Serre Nv{0}", "Gewächshaus St.{0}", "Serra Lv{0}", "温室Lv{0}", "온실 Lv{0}", "Estufa Nv{0}", "Теплица ур.{0}", "Invernadero Nv{0}", "Sera Sv{0}", "Теплиця ур.{0}");
            // A plain name with no placeholders. Because it is a fixed display name, it can be
            // matched back through MatchesAny against a name text in any of the thirteen
            // languages.
            Add("storage_chest.name", "收纳箱", "收納箱", "Storage Chest", "Coffre de rangement", "Aufbewahrungstruhe", "Cassa di stoccaggio", "収納ボックス", "수납 상자", "Baú de armazenamento", "Сундук для хранения", "Cofre de almacenamiento", "Depolama Sandığı", "Сундук для зберігання");
            // A plain label for the base area, with no level placeholder, unlike the levelled area
            // names above it.
            Add("area.base", "基础区", "基礎區", "Base area", "Zone de base", "Basisbereich", "Area base", "基本区画", "기본 구역", "Área base", "Базовая зона", "Zona base", "Temel alan", "Базова зона");
            // Sign labels for the barn, farm and fisher. They are short "settings" wordings,
            // separate from the longer panel.title keys, so changing one does not change the
            // other.
            Add("sign.barn", "畜棚配置", "畜棚設定", "Barn settings", "Réglages étable", "Stall-Einstellungen", "Impostazioni stalla", "畜舎設定", "축사 설정", "Ajustes do estábulo", "Настройки коровника", "Ajustes del establo", "Ahır ayarları", "Налаштування корівника");
            Add("sign.farm", "农田配置", "農田設定", "Farm settings", "Réglages champ", "Feld-Einstellungen", "Impostazioni campi", "農地設定", "농지 설정", "Ajustes da lavoura", "Настройки поля", "Ajustes del campo", "Tarla ayarları", "Налаштування поля");
            Add("sign.fisher", "渔夫配置", "漁夫設定", "Fisher settings", "Réglages pêcheur", "Fischer-Einstellungen", "Impostazioni pescatore", "漁師設定", "어부 설정", "Ajustes do pescador", "Настройки рыбака", "Ajustes del pescador", "Balıkçı ayarları", "Налаштування рибалки");
            // Interaction prompts that use the automation wording, kept as separate keys from the
            // sign labels even where the text overlaps.
            Add("interact.barn", "畜棚自动化", "畜棚自動化", "Barn automation", "Automatisation étable", "Stall-Automatisierung", "Automazione stalla", "畜舎自動化", "축사 자동화", "Automação do estábulo", "Автоматизация коровника", "Automatización del establo", "Ahır otomasyonu", "Автоматизація корівника");
            Add("interact.farm", "农田自动化", "農田自動化", "Farm automation", "Automatisation champ", "Feld-Automatisierung", "Automazione campi", "農地自動化", "농지 자동화", "Automação da lavoura", "Автоматизация поля", "Automatización del campo", "Tarla otomasyonu", "Автоматизація поля");
            Add("interact.fisher", "渔夫自动化", "漁夫自動化", "Fisher automation", "Automatisation pêcheur", "Fischer-Automatisierung", "Automazione pescatore", "漁師自動化", "어부 자동화", "Automação do pescador", "Автоматизация рыбака", "Automatización del pescador", "Balıkçı otomasyonu", "Автоматизація рибалки");
        // A longer description for the barn sign. The parenthesised list inside it is translated
        // text, not a list this class parses.
        Add("sign.barn.desc", "打开畜棚配置（物种/数量/自动收获）", "開啟畜棚設定（物種/數量/自動收穫）", "Open barn settings (species/count/auto harvest)", "Ouvrir les réglages de l'étable (espèces/nombre/récolte auto)", "Stall-Einstellungen öffnen (Arten/Anzahl/Auto-Ernte)", "Apri impostazioni stalla (specie/quantità/raccolta auto)", "畜舎設定を開く（種/数/自動収穫）", "축사 설정 열기(종/수량/자동 수확)", "Abrir ajustes do estábulo (espécies/quantidade/colheita auto)", "Открыть настройки коровника (виды/количество/автосбор)", "Abrir ajustes del establo (especies/cantidad/cosecha auto)", "Ahır ayarlarını aç (tür/sayı/oto hasat)", "Відкрити налаштування корівника (види/кількість/автозбір)");
        Add("sign.farm.desc", "打开农田配置（物种/数量/自动收获）", "開啟農田設定（物種/數量/自動收穫）", "Open farm settings (species/count/auto harvest)", "Ouvrir les réglages du champ (espèces/nombre/récolte auto)", "Feld-Einstellungen öffnen (Arten/Anzahl/Auto-Ernte)", "Apri impostazioni campi (specie/quantità/raccolta auto)", "農地設定を開く（種/数/自動収穫）", "농지 설정 열기(종/수량/자동 수확)", "Abrir ajustes da lavoura (espécies/quantidade/colheita auto)", "Открыть настройки поля (виды/количество/автосбор)", "Abrir ajustes del campo (especies/cantidad/cosecha auto)", "Tarla ayarlarını aç (tür/sayı/oto hasat)", "Відкрити налаштування поля (види/кількість/автозбір)");
        Add("sign.fisher.desc", "打开渔夫配置（鱼笼收获/购买补充）", "開啟漁夫設定（魚籠收穫/購買補充）", "Open fisher settings (trap harvest/buy replacement)", "Ouvrir les réglages du pêcheur (récolte/achat de nasses)", "Fischer-Einstellungen öffnen (Reusen-Ernte/Nachkauf)", "Apri impostazioni pescatore (raccolta/acquisto nasse)", "漁師設定を開く（魚かご収穫/購入補充）", "어부 설정 열기(통발 수확/구매 보충)", "Abrir ajustes do pescador (colheita/compra de armadilhas)", "Открыть настройки рыбака (сбор/покупка сетей)", "Abrir ajustes del pescador (cosecha/compra de trampas)", "Balıkçı ayarlarını aç (ağ hasadı/satın alma)", "Відкрити налаштування рибалки (збір/купівля сіток)");
        // Employee names. The fisher name duplicates tab.fisher and panel.title wording, but the
        // three keys are stored as independent arrays.
        Add("employee.feeder", "饲养员", "飼養員", "Feeder", "Éleveur", "Tierpfleger", "Allevatore", "飼育係", "사육사", "Cuidador", "Животновод", "Cuidador", "Besleyici", "Тваринник");
        Add("employee.grower", "种植员", "種植員", "Grower", "Cultivateur", "Feldarbeiter", "Coltivatore", "栽培係", "재배사", "Cultivador", "Агроном", "Cultivador", "Çiftçi", "Агроном");
        Add("employee.orchard", "果农员", "果農員", "Orchard worker", "Ouvrier du verger", "Obstgartenarbeiter", "Lavoratore del frutteto", "果樹園係", "과수원 관리인", "Trabalhador do pomar", "Садовник", "Trabajador del huerto", "Bahçe işçisi", "Садівник");
        Add("employee.fisher", "渔夫", "漁夫", "Fisher", "Pêcheur", "Fischer", "Pescatore", "漁師", "어부", "Pescador", "Рыбак", "Pescador", "Balıkçı", "Рибалка");
        // One-sentence descriptions, one per employee key, with no placeholders. All thirteen
        // columns are filled.
        Add("employee.feeder.desc", "自动喂养动物并收获畜产品", "自動餵養動物並收穫畜產品", "Feeds animals and collects animal products automatically", "Nourrit les animaux et récolte les produits automatiquement", "Füttert Tiere und sammelt Tierprodukte automatisch", "Nutre gli animali e raccoglie i prodotti automaticamente", "動物に餌を与え畜産物を収穫", "가축에게 먹이를 주고 축산물을 수확", "Alimenta os animais e coleta produtos automaticamente", "Кормит животных и собирает продукцию автоматически", "Alimenta a los animales y recoge productos automáticamente", "Hayvanları besler ve ürünlerini otomatik toplar", "Годує тварин і збирає продукцію автоматично");
        Add("employee.grower.desc", "自动浇水并收获农作物", "自動澆水並收穫農作物", "Waters crops and harvests them automatically", "Arrose et récolte les cultures automatiquement", "Gießt Feldfrüchte und erntet sie automatisch", "Annaffia e raccoglie le colture automaticamente", "作物に水をやり収穫", "작물에 물을 주고 수확", "Rega e colhe as plantações automaticamente", "Поливает посевы и собирает урожай автоматически", "Riega y cosecha los cultivos automáticamente", "Ekinleri sular ve otomatik hasat eder", "Поливає посіви й збирає врожай автоматично");
            // The orchard and fisher descriptions follow the same pattern. They name the worker's
            // two tasks and take no arguments.
            Add("employee.orchard.desc", "自动为果树浇水并收获果实与蜂蜜", "自動為果樹澆水並收穫果實與蜂蜜", "Waters fruit trees and harvests fruit and honey automatically", "Arrose les arbres fruitiers et récolte fruits et miel automatiquement", "Bewässert Obstbäume und erntet Obst sowie Honig automatisch", "Annaffia gli alberi e raccoglie frutti e miele automaticamente", "果樹に水をやり果実と蜂蜜を収穫", "과일나무에 물을 주고 열매와 꿀을 수확", "Rega as árvores frutíferas e colhe frutas e mel automaticamente", "Поливает фруктовые деревья и собирает плоды и мёд автоматически", "Riega árboles frutales y cosecha fruta y miel automáticamente", "Meyve ağaçlarını sular, meyve ve bal toplar", "Поливає фруктові дерева й збирає плоди та мед автоматично");
            Add("employee.fisher.desc", "自动收获鱼笼并购买补充鱼笼", "自動收穫魚籠並購買補充魚籠", "Harvests fish traps and buys replacement traps automatically", "Récolte les nasses et achète des nasses de remplacement automatiquement", "Leert Fischreusen und kauft automatisch Ersatzreusen", "Raccoglie le nasse e compra automaticamente nasse sostitutive", "魚かごを収穫し、予備の魚かごを購入", "통발을 수확하고 새 통발을 구매", "Colhe armadilhas e compra armadilhas de reposição automaticamente", "Собирает улов из сетей и покупает новые сети автоматически", "Recoge trampas y compra trampas de repuesto automáticamente", "Ağları toplar ve otomatik yedek ağ satın alır", "Збирає сітки й автоматично купує нові сітки");
        // A suffix to append to a shortened list. Languages differ in punctuation, for example "et
        // al." in English versus the bare Chinese character, so the caller should not add its own
        // full stop.
        Add("suffix.etc", "等", "等", "et al.", "etc.", "u. a.", "ecc.", "など", "등", "etc.", "и др.", "etc.", "vb.", "тощо");
        }

        /// <summary>
        /// Computed on every read, with no caching. A language change in the game's settings
        /// therefore applies to the next T or F call without any reset, at the cost of one settings
        /// lookup per string fetched.
        /// </summary>
        public static string CurrentCode
        {
            // Whatever the locale system returns, this getter yields one of the codes in Order.
            // Every path ends either in NormalizeCode, whose outputs are all listed there, or in
            // DefaultLang.
            get
            {
                // Any exception raised while reading the selected locale is swallowed here. It
                // therefore cannot escape through T, F or any caller, and the getter falls through
                // to DefaultLang.
                try
                {
                    // The fully qualified type name is used instead of a using directive, so the
                    // Unity Localization dependency appears only at this one access point.
                    var locale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
                    // A null locale or an empty code skips normalisation and also leads to
                    // DefaultLang. For example, a code of "pt-BR" becomes "pt", which IndexOf then
                    // maps to column 8.
                    if (locale != null && !string.IsNullOrEmpty(locale.Identifier.Code))
                        return NormalizeCode(locale.Identifier.Code);
                }
                catch { }
                // Reached when the locale is null, its code is empty, or reading it threw. The
                // result is Simplified Chinese, not English. In contrast, a readable but
                // unsupported locale goes through NormalizeCode and ends up as English.
                return DefaultLang;
            }
        }

        /// <summary>
        /// Reduces a locale code to an entry of Order. Some traced examples: "zh-TW" gives
        /// "zh-Hant"; "zh-Hans-CN" gives "zh"; "pt-BR" gives "pt"; "es-419" gives "es"; "nl" gives
        /// "en"; null gives "zh". Every return value is spelled exactly as in Order, so IndexOf
        /// always finds a match for it.
        /// </summary>
        public static string NormalizeCode(string code)
        {
            // An empty or null code gets the same result CurrentCode uses when it has no locale,
            // Simplified Chinese.
            if (string.IsNullOrEmpty(code)) return DefaultLang;
            // Invariant lowering makes "ZH-HANT", "zh-Hant" and "zh-hant" compare the same. It
            // also avoids culture-specific casing rules, such as the Turkish dotted and dotless i,
            // altering the letters.
            string c = code.ToLowerInvariant();
            // This test must come before the zh prefix test below; otherwise every Traditional
            // code would match the prefix and map to Simplified. The contains check covers script
            // subtags such as "zh-hant-tw". The region endings cover codes with no script subtag,
            // such as "zh-hk".
            if (c == "zh-hant" || c.Contains("hant") || c.EndsWith("-tw") || c.EndsWith("-hk") || c.EndsWith("-mo"))
                return "zh-Hant";
            // Reached only after Traditional codes have been ruled out, so "zh", "zh-cn",
            // "zh-hans" and "zh-sg" all land here. The check uses DefaultLang as the prefix rather
            // than a separate literal.
            if (c.StartsWith(DefaultLang)) return DefaultLang;
            // Keeps only the language part before the first dash, so "en-us" becomes "en". The
            // condition dash > 0 leaves a code that starts with a dash untouched. Such a code then
            // matches no case and becomes "en".
            int dash = c.IndexOf('-');
            if (dash > 0) c = c.Substring(0, dash);
            // The cases list the eleven remaining codes of Order; the two Chinese codes were
            // already handled above. Because c is already lowercase and matches Order's spelling,
            // it can be returned as is.
            switch (c)
            {
                case "en": case "fr": case "de": case "it": case "ja": case "ko":
                case "pt": case "ru": case "es": case "tr": case "uk":
                    return c;
                // Any language without a column, for example "nl" or "pl", is shown in English
                // rather than in DefaultLang.
                default: return "en";
            }
        }

        /// <summary>
        /// A linear scan over the thirteen entries with ordinal, case-sensitive string equality.
        /// This is why casing has to match Order exactly.
        /// </summary>
        private static int IndexOf(string lang)
        {
            for (int i = 0; i < Order.Length; i++)
                if (Order[i] == lang) return i;
            // For a value not found in Order, the last index, 12, is returned. Every value
            // CurrentCode produces is found by the loop above.
            return Order.Length - 1;
        }

        /// <summary>
        /// Looks up the text for the current language, or a readable fallback. It never throws for
        /// a missing key or an empty translation, and it never returns null for a non-null key.
        /// </summary>
        public static string T(string key)
        {
            // An unknown key comes back unchanged, so a missing entry shows up on screen as its
            // key, for example panel.foo, instead of as blank text.
            if (!Table.TryGetValue(key, out var a)) return key;
            // CurrentCode is read once per call. A single T call therefore uses one language
            // throughout, even if the setting changes while the call is running.
            int idx = IndexOf(CurrentCode);
            string v = a[idx];
            // Index 2 is the English column. Example: if the selected language is Korean and its
            // slot were empty, the English text would be returned. When English itself is
            // selected, this step re-reads the same empty slot and moves on.
            if (string.IsNullOrEmpty(v)) v = a[2]; // en 兜底
            // Index 0 is the Simplified Chinese column, tried only after the English column also
            // came back empty.
            if (string.IsNullOrEmpty(v)) v = a[0]; // zh 兜底
            // If all three candidates were empty, the key is returned, the same result as an
            // unknown key.
            return string.IsNullOrEmpty(v) ? key : v;
        }

        /// <summary>
        /// Formats an entry's current-language template with the given arguments. Entries whose
        /// text contains {n} placeholders need this method instead of T.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            // All of T's fallbacks apply first. An unknown key therefore becomes the format string
            // itself, and since key names contain no braces, it comes back unchanged.
            string fmt = T(key);
            // Invariant culture keeps number formatting the same whatever the system culture is,
            // so 1.5 is never shown as 1,5. Any exception is caught, for example too few arguments
            // for the placeholders in the template, or a null argument array, and the unformatted
            // template is returned, so a bad call shows raw braces instead of failing.
            try { return string.Format(CultureInfo.InvariantCulture, fmt, args); }
            catch { return fmt; }
        }

        /// <summary>value 是否是该词条在任一语言下的取值（用于反向匹配游戏内对象名）。</summary>
        public static bool MatchesAny(string key, string value)
        {
            // A null or empty value returns false straight away. That also stops an empty value
            // from matching an empty translation slot. An unknown key returns false, not an
            // exception.
            if (string.IsNullOrEmpty(value) || !Table.TryGetValue(key, out var a)) return false;
            // All thirteen slots are checked with ordinal comparison, so the match must be exact
            // in case and spacing. MatchesAny("storage_chest.name", "Storage Chest") is true under
            // any current language, while "storage chest" is false. Slots holding the same text,
            // such as identical Chinese columns, simply match more than once.
            foreach (var s in a)
                if (!string.IsNullOrEmpty(s) && string.Equals(s, value, StringComparison.Ordinal))
                    return true;
            // Reached when no slot equals the value exactly.
            return false;
        }
    }
}
