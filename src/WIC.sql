CREATE TABLE mCallDetail(callExtension TEXT, callNumber TEXT);
