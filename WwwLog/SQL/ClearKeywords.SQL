; 見つけたキーワードを消す (新しいデータベースではテーブルがまだ無いので、失敗は表示しない)
-UPDATE cs_Referer_ SET FK_Keywords=NULL
-DELETE FROM Keyword
-DELETE FROM Keywords
