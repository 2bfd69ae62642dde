-- Sensory profile assessment: seed data (SQL Server). An administrator runs schema.sql, then this
-- file, on the new database. Sign-in: mobile 13800000000, password Admin@2026.

INSERT INTO dbo.Organization (OrgName, OrgShortName, AuthQuota, ContactName, ContactPhone, Status) VALUES
(N'示范康复中心', N'示范中心', 1000, N'系统管理员', N'13800000000', 1);
GO

INSERT INTO dbo.AssessorUser (OrgId, RealName, Mobile, PasswordHash, PasswordSalt, RoleCode, Status, CanCreateEval, CanEditEval, CanDeleteEval, CanViewResult, CanExportReport, CanCreateParentLink, EvalTotalCount, FailedLoginCount) VALUES
((SELECT OrgId FROM dbo.Organization WHERE OrgName = N'示范康复中心'), N'超级管理员', N'13800000000', N'747EC28047613360CE2DA7EF1BDCAD2C8E1907FDB6C3B97FC425B7900C4B45B8', N'U2Vuc29yeVByb2ZpbGUwMQ==', N'SUPERADMIN', 1, 1, 1, 1, 1, 1, 1, 0, 0);
GO

INSERT INTO dbo.AppClientVersion (AppName, VersionNo, MinRequiredVersion, IsMandatory, ReleaseNotes, Channel, IsActive) VALUES
(N'SensoryProfileAssessment', N'1.0.0', NULL, 0, N'首个正式版本。', N'Stable', 1);
GO

INSERT INTO dbo.AlertnessDimension (Code, Name) VALUES
(N'A', N'感觉寻求'),
(N'B', N'感觉注册不良'),
(N'C', N'感觉逃避'),
(N'D', N'感觉敏感');
GO

INSERT INTO dbo.AlertnessQuestion (DimensionId, QuestionCode, Content, SortOrder, VersionNo, IsActive) VALUES
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'A'), N'A1', N'喜欢长时间旋转、荡秋千或蹦跳。', 1, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'C'), N'C1', N'回避嘈杂或人多的场所。', 2, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'B'), N'B1', N'别人叫他名字时常常没有反应。', 3, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'D'), N'D1', N'对突然出现的声音容易受惊。', 4, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'B'), N'B2', N'察觉不到脸上的脏污或衣服穿歪。', 5, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'D'), N'D2', N'对衣服标签或布料质地感到不适。', 6, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'A'), N'A2', N'经常触摸、把玩身边的各种物品。', 7, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'C'), N'C2', N'拒绝参与新的游戏或活动。', 8, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'C'), N'C3', N'不愿被别人触碰或拥抱。', 9, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'A'), N'A3', N'喜欢制造声响或大声说话。', 10, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'D'), N'D3', N'容易因小事烦躁或哭闹。', 11, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'B'), N'B3', N'动作缓慢，常显得没精神。', 12, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'D'), N'D4', N'对气味或食物口感十分挑剔。', 13, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'B'), N'B4', N'碰撞或摔倒后反应不明显。', 14, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'C'), N'C4', N'坚持固定的日常安排，变化时强烈抗拒。', 15, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'A'), N'A4', N'坐着时身体不停扭动、变换姿势。', 16, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'A'), N'A5', N'喜欢味道强烈的食物或经常咀嚼物品。', 17, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'B'), N'B5', N'需要较强的提示才能注意到周围的变化。', 18, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'C'), N'C5', N'遇到强光或大声响时离开现场。', 19, 1, 1),
((SELECT Id FROM dbo.AlertnessDimension WHERE Code = N'D'), N'D5', N'活动中容易被周围的动静分心。', 20, 1, 1);
GO

INSERT INTO dbo.SensoryRegulationType (TypeCode, TypeName, SenseSystem, PatternType) VALUES
(N'A1', N'前庭觉敏感型', N'VESTIBULAR', N'敏感'),
(N'A2', N'前庭觉迟钝型', N'VESTIBULAR', N'迟钝'),
(N'B1', N'触觉敏感型', N'TACTILE', N'敏感'),
(N'B2', N'触觉迟钝型', N'TACTILE', N'迟钝'),
(N'C1', N'本体觉调节障碍型', N'PROPRIOCEPTIVE', N'调节障碍');
GO

INSERT INTO dbo.SensoryRegulationQuestion (TypeId, QuestionCode, Content, EvalAngle, SortOrder, VersionNo, IsActive) VALUES
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A1'), N'A1-1', N'害怕双脚离地的活动，如秋千、滑梯。', N'日常行为观察', 1, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A1'), N'A1-2', N'乘车或旋转后容易头晕不适。', N'日常行为观察', 2, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A1'), N'A1-3', N'上下楼梯时动作谨慎，需要扶持。', N'日常行为观察', 3, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A1'), N'A1-4', N'不喜欢头部倒置或身体倾斜的姿势。', N'日常行为观察', 4, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A1'), N'A1-5', N'在高处或不平的地面上表现紧张。', N'日常行为观察', 5, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A2'), N'A2-1', N'长时间旋转后也不觉得头晕。', N'日常行为观察', 6, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A2'), N'A2-2', N'不停地跑跳、攀爬，很难停下来。', N'日常行为观察', 7, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A2'), N'A2-3', N'喜欢快速、剧烈的晃动。', N'日常行为观察', 8, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A2'), N'A2-4', N'坐不住，经常摇晃身体。', N'日常行为观察', 9, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'A2'), N'A2-5', N'玩耍时不顾危险，常做冒险动作。', N'日常行为观察', 10, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B1'), N'B1-1', N'不喜欢洗脸、洗头或剪指甲。', N'日常行为观察', 11, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B1'), N'B1-2', N'对特定布料或衣服标签感到不适。', N'日常行为观察', 12, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B1'), N'B1-3', N'被人轻碰时反应强烈或躲避。', N'日常行为观察', 13, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B1'), N'B1-4', N'不愿用手接触沙子、胶水等材料。', N'日常行为观察', 14, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B1'), N'B1-5', N'排队或拥挤时容易与人发生冲突。', N'日常行为观察', 15, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B2'), N'B2-1', N'受伤或碰撞后似乎不觉得疼。', N'日常行为观察', 16, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B2'), N'B2-2', N'察觉不到脸上或手上的食物残渣。', N'日常行为观察', 17, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B2'), N'B2-3', N'喜欢用力拍打、挤压物品或他人。', N'日常行为观察', 18, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B2'), N'B2-4', N'经常把物品放进嘴里。', N'日常行为观察', 19, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'B2'), N'B2-5', N'对冷热温度变化反应迟缓。', N'日常行为观察', 20, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'C1'), N'C1-1', N'动作笨拙，经常碰撞或摔倒。', N'日常行为观察', 21, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'C1'), N'C1-2', N'握笔或拿东西时用力过轻或过重。', N'日常行为观察', 22, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'C1'), N'C1-3', N'喜欢用力跳跃、撞击或被紧紧挤压。', N'日常行为观察', 23, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'C1'), N'C1-4', N'难以模仿他人的动作姿势。', N'日常行为观察', 24, 1, 1),
((SELECT TypeId FROM dbo.SensoryRegulationType WHERE TypeCode = N'C1'), N'C1-5', N'闭眼时难以保持身体平衡。', N'日常行为观察', 25, 1, 1);
GO

INSERT INTO dbo.SensoryDiscriminationQuestion (DimensionCode, DimensionName, ItemCode, ItemName, Content, SortOrder, VersionNo, IsActive) VALUES
(N'TS', N'触觉区辨', N'T1', N'摸物辨形', N'闭眼用手触摸积木，说出或指出其形状。', 1, 1, 1),
(N'TS', N'触觉区辨', N'T2', N'触点定位', N'闭眼时指出身体被轻触的位置。', 2, 1, 1),
(N'TS', N'触觉区辨', N'T3', N'材质辨别', N'闭眼辨别粗糙与光滑的材料。', 3, 1, 1),
(N'TS', N'触觉区辨', N'T4', N'背部画图', N'辨认在背部画出的简单图形。', 4, 1, 1),
(N'TS', N'触觉区辨', N'T5', N'两点辨别', N'辨别手背上被一点还是两点同时触碰。', 5, 1, 1),
(N'VS', N'前庭觉区辨', N'V1', N'旋转后定向', N'原地旋转后指出原来面对的方向。', 6, 1, 1),
(N'VS', N'前庭觉区辨', N'V2', N'倾斜感知', N'在平衡板上感知并说出身体倾斜的方向。', 7, 1, 1),
(N'VS', N'前庭觉区辨', N'V3', N'速度判断', N'判断自己移动的快慢并及时停下。', 8, 1, 1),
(N'VS', N'前庭觉区辨', N'V4', N'位置变化', N'闭眼被移动后说出身体位置的变化。', 9, 1, 1),
(N'VS', N'前庭觉区辨', N'V5', N'体位恢复', N'从躺到站等体位转换后快速恢复稳定。', 10, 1, 1),
(N'PS', N'本体觉区辨', N'P1', N'用力分寸', N'拿取纸杯等易变形物品时控制力度。', 11, 1, 1),
(N'PS', N'本体觉区辨', N'P2', N'闭眼仿姿', N'闭眼模仿评估者摆出的手臂姿势。', 12, 1, 1),
(N'PS', N'本体觉区辨', N'P3', N'重量比较', N'比较两个外观相同物品的轻重。', 13, 1, 1),
(N'PS', N'本体觉区辨', N'P4', N'身体边界', N'穿过狭窄空间时不碰撞周围物体。', 14, 1, 1),
(N'PS', N'本体觉区辨', N'P5', N'动作模仿', N'看示范后模仿连续的身体动作。', 15, 1, 1);
GO

INSERT INTO dbo.AssessmentInterventionTemplate (AssessmentType, SeverityLevel, AgeGroup, DimensionCode, TemplateTitle, TemplateContent, VersionNo, IsActive) VALUES
(N'Alertness', N'Abnormal', NULL, N'A', N'警醒度异常干预：感觉寻求型', N'### 警醒度异常干预：感觉寻求型
每日安排 2-3 次受控的强刺激活动，如蹦床、推重物。
活动前后给予深压输入，帮助身体安静下来。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Alertness', N'Abnormal', NULL, N'B', N'警醒度异常干预：感觉注册不良型', N'### 警醒度异常干预：感觉注册不良型
用节奏明快的活动唤醒身体，如快走、拍手游戏。
指令前先确认注意力，配合视觉提示。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Alertness', N'Abnormal', NULL, N'C', N'警醒度异常干预：感觉逃避型', N'### 警醒度异常干预：感觉逃避型
提前预告活动安排，减少突发变化。
提供安静角落，允许孩子自主调节。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Alertness', N'Abnormal', NULL, N'D', N'警醒度异常干预：感觉敏感型', N'### 警醒度异常干预：感觉敏感型
减少环境噪声与杂乱的视觉刺激。
以深压、慢速摇晃等方式先安抚再学习。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Alertness', N'Abnormal', NULL, N'AB', N'警醒度异常干预：高阈值组并列（寻求+注册不良）', N'### 警醒度异常干预：高阈值组并列（寻求+注册不良）
交替安排强刺激唤醒活动与结构化任务。
记录不同刺激强度下的反应，逐步调整。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Alertness', N'Abnormal', NULL, N'CD', N'警醒度异常干预：低阈值组并列（逃避+敏感）', N'### 警醒度异常干预：低阈值组并列（逃避+敏感）
以降低刺激量和环境预告为主。
循序渐进地引入新刺激，并配合安抚策略。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Alertness', N'Borderline', NULL, N'A', N'警醒度边缘干预：感觉寻求型', N'### 警醒度边缘干预：感觉寻求型
每日安排 2-3 次受控的强刺激活动，如蹦床、推重物。
活动前后给予深压输入，帮助身体安静下来。
训练频次：每周 3-4 次，每次 15-20 分钟，3 个月后复评。', 1, 1),
(N'Alertness', N'Borderline', NULL, N'B', N'警醒度边缘干预：感觉注册不良型', N'### 警醒度边缘干预：感觉注册不良型
用节奏明快的活动唤醒身体，如快走、拍手游戏。
指令前先确认注意力，配合视觉提示。
训练频次：每周 3-4 次，每次 15-20 分钟，3 个月后复评。', 1, 1),
(N'Alertness', N'Borderline', NULL, N'C', N'警醒度边缘干预：感觉逃避型', N'### 警醒度边缘干预：感觉逃避型
提前预告活动安排，减少突发变化。
提供安静角落，允许孩子自主调节。
训练频次：每周 3-4 次，每次 15-20 分钟，3 个月后复评。', 1, 1),
(N'Alertness', N'Borderline', NULL, N'D', N'警醒度边缘干预：感觉敏感型', N'### 警醒度边缘干预：感觉敏感型
减少环境噪声与杂乱的视觉刺激。
以深压、慢速摇晃等方式先安抚再学习。
训练频次：每周 3-4 次，每次 15-20 分钟，3 个月后复评。', 1, 1),
(N'Alertness', N'Borderline', NULL, N'AB', N'警醒度边缘干预：高阈值组并列（寻求+注册不良）', N'### 警醒度边缘干预：高阈值组并列（寻求+注册不良）
交替安排强刺激唤醒活动与结构化任务。
记录不同刺激强度下的反应，逐步调整。
训练频次：每周 3-4 次，每次 15-20 分钟，3 个月后复评。', 1, 1),
(N'Alertness', N'Borderline', NULL, N'CD', N'警醒度边缘干预：低阈值组并列（逃避+敏感）', N'### 警醒度边缘干预：低阈值组并列（逃避+敏感）
以降低刺激量和环境预告为主。
循序渐进地引入新刺激，并配合安抚策略。
训练频次：每周 3-4 次，每次 15-20 分钟，3 个月后复评。', 1, 1),
(N'SensoryRegulation', N'Abnormal', NULL, N'A1', N'感觉调节异常干预：前庭觉敏感型', N'从低高度、慢速、可预测的摆动开始，逐步增加前庭输入。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'SensoryRegulation', N'Abnormal', NULL, N'A2', N'感觉调节异常干预：前庭觉迟钝型', N'提供有节奏、强度可控的旋转与晃动，活动后安排安静任务。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'SensoryRegulation', N'Abnormal', NULL, N'B1', N'感觉调节异常干预：触觉敏感型', N'先给予深压触觉，再逐步接触不同质地的材料。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'SensoryRegulation', N'Abnormal', NULL, N'B2', N'感觉调节异常干预：触觉迟钝型', N'使用质地丰富的触觉游戏，提升对触觉刺激的觉察。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'SensoryRegulation', N'Abnormal', NULL, N'C1', N'感觉调节异常干预：本体觉调节障碍型', N'安排推、拉、搬运等抗阻活动，增强身体位置感。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'SensoryRegulation', N'Abnormal', NULL, N'A1A2', N'感觉调节异常干预：前庭觉敏感与迟钝并存', N'区分场景观察前庭反应，敏感时降量、迟钝时加量。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'SensoryRegulation', N'Abnormal', NULL, N'B1B2', N'感觉调节异常干预：触觉敏感与迟钝并存', N'区分部位与情境调整触觉输入，避免一刀切。
训练频次：每周 4-5 次，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'SensoryRegulation', N'Borderline', NULL, N'A1', N'感觉调节边缘干预：前庭觉敏感型', N'从低高度、慢速、可预测的摆动开始，逐步增加前庭输入。
训练频次：每周 3-4 次，每次 15 分钟，持续观察 4-8 周。', 1, 1),
(N'SensoryRegulation', N'Borderline', NULL, N'A2', N'感觉调节边缘干预：前庭觉迟钝型', N'提供有节奏、强度可控的旋转与晃动，活动后安排安静任务。
训练频次：每周 3-4 次，每次 15 分钟，持续观察 4-8 周。', 1, 1),
(N'SensoryRegulation', N'Borderline', NULL, N'B1', N'感觉调节边缘干预：触觉敏感型', N'先给予深压触觉，再逐步接触不同质地的材料。
训练频次：每周 3-4 次，每次 15 分钟，持续观察 4-8 周。', 1, 1),
(N'SensoryRegulation', N'Borderline', NULL, N'B2', N'感觉调节边缘干预：触觉迟钝型', N'使用质地丰富的触觉游戏，提升对触觉刺激的觉察。
训练频次：每周 3-4 次，每次 15 分钟，持续观察 4-8 周。', 1, 1),
(N'SensoryRegulation', N'Borderline', NULL, N'C1', N'感觉调节边缘干预：本体觉调节障碍型', N'安排推、拉、搬运等抗阻活动，增强身体位置感。
训练频次：每周 3-4 次，每次 15 分钟，持续观察 4-8 周。', 1, 1),
(N'SensoryDiscrimination', N'Abnormal', NULL, N'TS', N'触觉区辨异常干预', N'进行摸物辨形、触点定位等闭眼触觉游戏。
训练频次：每周 4-5 次，每次 20 分钟，8 周后复评。', 1, 1),
(N'SensoryDiscrimination', N'Abnormal', NULL, N'VS', N'前庭觉区辨异常干预', N'进行平衡板、旋转后定向等前庭辨别练习。
训练频次：每周 4-5 次，每次 20 分钟，8 周后复评。', 1, 1),
(N'SensoryDiscrimination', N'Abnormal', NULL, N'PS', N'本体觉区辨异常干预', N'进行负重搬运、力度控制和闭眼仿姿练习。
训练频次：每周 4-5 次，每次 20 分钟，8 周后复评。', 1, 1),
(N'SensoryDiscrimination', N'Borderline', NULL, N'TS', N'触觉区辨边缘干预', N'进行摸物辨形、触点定位等闭眼触觉游戏。
训练频次：每周 3 次，每次 15 分钟，3 个月后复评。', 1, 1),
(N'SensoryDiscrimination', N'Borderline', NULL, N'VS', N'前庭觉区辨边缘干预', N'进行平衡板、旋转后定向等前庭辨别练习。
训练频次：每周 3 次，每次 15 分钟，3 个月后复评。', 1, 1),
(N'SensoryDiscrimination', N'Borderline', NULL, N'PS', N'本体觉区辨边缘干预', N'进行负重搬运、力度控制和闭眼仿姿练习。
训练频次：每周 3 次，每次 15 分钟，3 个月后复评。', 1, 1),
(N'Posture', N'Borderline', NULL, N'EMT', N'伸肌张力边缘干预', N'坐姿核心激活与背部伸肌训练，如坐大龙球、背部抗阻。
每周 3-4 天，每次 15-20 分钟，3-6 个月后复评。', 1, 1),
(N'Posture', N'Borderline', NULL, N'PE', N'俯卧位伸展边缘干预', N'俯卧“小飞机”保持练习，逐步延长保持时间。
每周 3-4 天，每次 15-20 分钟，3-6 个月后复评。', 1, 1),
(N'Posture', N'Borderline', NULL, N'PS', N'近端稳定度边缘干预', N'四点跪撑与动物爬行，增强肩胛和骨盆稳定。
每周 3-4 天，每次 15-20 分钟，3-6 个月后复评。', 1, 1),
(N'Posture', N'Borderline', NULL, N'SF', N'仰卧位屈曲边缘干预', N'仰卧“小虫子”卷曲练习，配合呼吸节奏。
每周 3-4 天，每次 15-20 分钟，3-6 个月后复评。', 1, 1),
(N'Posture', N'Borderline', NULL, N'BR', N'平衡反应边缘干预', N'单脚站立、平衡木行走与大龙球反应训练。
每周 3-4 天，每次 15-20 分钟，3-6 个月后复评。', 1, 1),
(N'Posture', N'Borderline', NULL, N'OM', N'眼球动作控制边缘干预', N'头部固定下的视觉追踪与快速注视转换练习。
每周 3-4 天，每次 15-20 分钟，3-6 个月后复评。', 1, 1),
(N'Posture', N'Abnormal', N'3-4', N'EMT', N'伸肌张力异常干预（3-4岁）', N'坐姿核心激活与背部伸肌训练，如坐大龙球、背部抗阻。
按3-4岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'3-4', N'PE', N'俯卧位伸展异常干预（3-4岁）', N'俯卧“小飞机”保持练习，逐步延长保持时间。
按3-4岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'3-4', N'PS', N'近端稳定度异常干预（3-4岁）', N'四点跪撑与动物爬行，增强肩胛和骨盆稳定。
按3-4岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'3-4', N'SF', N'仰卧位屈曲异常干预（3-4岁）', N'仰卧“小虫子”卷曲练习，配合呼吸节奏。
按3-4岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'3-4', N'BR', N'平衡反应异常干预（3-4岁）', N'单脚站立、平衡木行走与大龙球反应训练。
按3-4岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'3-4', N'OM', N'眼球动作控制异常干预（3-4岁）', N'头部固定下的视觉追踪与快速注视转换练习。
按3-4岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'5-6', N'EMT', N'伸肌张力异常干预（5-6岁）', N'坐姿核心激活与背部伸肌训练，如坐大龙球、背部抗阻。
按5-6岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'5-6', N'PE', N'俯卧位伸展异常干预（5-6岁）', N'俯卧“小飞机”保持练习，逐步延长保持时间。
按5-6岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'5-6', N'PS', N'近端稳定度异常干预（5-6岁）', N'四点跪撑与动物爬行，增强肩胛和骨盆稳定。
按5-6岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'5-6', N'SF', N'仰卧位屈曲异常干预（5-6岁）', N'仰卧“小虫子”卷曲练习，配合呼吸节奏。
按5-6岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'5-6', N'BR', N'平衡反应异常干预（5-6岁）', N'单脚站立、平衡木行走与大龙球反应训练。
按5-6岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'5-6', N'OM', N'眼球动作控制异常干预（5-6岁）', N'头部固定下的视觉追踪与快速注视转换练习。
按5-6岁儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'6+', N'EMT', N'伸肌张力异常干预（6岁及以上）', N'坐姿核心激活与背部伸肌训练，如坐大龙球、背部抗阻。
按6岁及以上儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'6+', N'PE', N'俯卧位伸展异常干预（6岁及以上）', N'俯卧“小飞机”保持练习，逐步延长保持时间。
按6岁及以上儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'6+', N'PS', N'近端稳定度异常干预（6岁及以上）', N'四点跪撑与动物爬行，增强肩胛和骨盆稳定。
按6岁及以上儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'6+', N'SF', N'仰卧位屈曲异常干预（6岁及以上）', N'仰卧“小虫子”卷曲练习，配合呼吸节奏。
按6岁及以上儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'6+', N'BR', N'平衡反应异常干预（6岁及以上）', N'单脚站立、平衡木行走与大龙球反应训练。
按6岁及以上儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1),
(N'Posture', N'Abnormal', N'6+', N'OM', N'眼球动作控制异常干预（6岁及以上）', N'头部固定下的视觉追踪与快速注视转换练习。
按6岁及以上儿童能力分级设置难度，每周 4-5 天，每次 20-30 分钟，8-12 周后复评。', 1, 1);
GO

INSERT INTO dbo.PostureDimensionTemplate (DimensionCode, DimensionName, IsTimed, EvalMethod, SortOrder, VersionNo, IsActive) VALUES
(N'EMT', N'伸肌张力', 0, N'无支撑坐姿观察 + 背部伸肌触诊。', 1, 1, 1),
(N'PS', N'近端稳定度', 0, N'四点撑地位，评估者给予肩部/臀部侧向推力。', 2, 1, 1),
(N'OM', N'眼球动作控制', 0, N'头不动，眼球追踪 30cm 外移动目标。', 3, 1, 1),
(N'PE', N'俯卧位伸展', 1, N'俯卧，头胸四肢同时抬离地面（小飞机），计时保持秒数。', 4, 1, 1),
(N'SF', N'仰卧位屈曲', 1, N'仰卧卷曲成球，手抱膝，头抬离地面（小虫子），计时保持秒数。', 5, 1, 1),
(N'BRS_EO', N'平衡-静态（睁眼）', 1, N'单脚站立（睁眼），秒数计时并记录A/B/C类代偿。', 6, 1, 1),
(N'BRS_EC', N'平衡-静态（闭眼）', 1, N'单脚站立（闭眼），秒数计时并记录A/B/C类代偿。', 7, 1, 1),
(N'BRD', N'平衡-动态', 1, N'沿线行走，录入连续正确步数并勾选质量观察。', 8, 1, 1),
(N'BRR', N'平衡-反应', 0, N'大龙球四向干扰，录入基础评级并勾选防御/红线观察。', 9, 1, 1);
GO

INSERT INTO dbo.PostureScoreRuleText (DimensionCode, ScoreValue, RuleText, VersionNo, IsActive) VALUES
(N'EMT', 1, N'坐姿自然挺拔，脊柱曲线正常，肌肉触感有弹性', 1, 1),
(N'EMT', 2, N'偶尔塌腰，经提醒可主动修正', 1, 1),
(N'EMT', 3, N'习惯性 C 型坐姿，骨盆后倾，肌肉松软（低张）', 1, 1),
(N'EMT', 4, N'无法长时间维持坐姿，频繁寻找支撑或手撑地', 1, 1),
(N'EMT', 5, N'无法独立维持坐姿，呈软瘫或明显姿势畸形', 1, 1),
(N'PS', 1, N'稳固，受力后中轴无偏移', 1, 1),
(N'PS', 2, N'轻微晃动，可迅速复位', 1, 1),
(N'PS', 3, N'出现翼状肩胛，手臂微颤', 1, 1),
(N'PS', 4, N'锁死肘关节代偿，受力偏离中心明显', 1, 1),
(N'PS', 5, N'无法维持姿势，一推即倒', 1, 1),
(N'OM', 1, N'平滑追踪，头眼分离完整', 1, 1),
(N'OM', 2, N'基本平滑，中线轻微跳跃', 1, 1),
(N'OM', 3, N'伴轻微转头代偿', 1, 1),
(N'OM', 4, N'必须转头才能追踪，频繁丢失视线', 1, 1),
(N'OM', 5, N'无法注视或追踪', 1, 1),
(N'BRR', 1, N'反应迅速，能及时调整重心保持平衡', 1, 1),
(N'BRR', 2, N'反应稍慢，偶有失衡但能自行恢复', 1, 1),
(N'BRR', 3, N'需手臂大幅摆动或迈步才能维持平衡', 1, 1),
(N'BRR', 4, N'频繁失衡，需要他人扶持', 1, 1),
(N'BRR', 5, N'无保护性反应，无法维持平衡', 1, 1);
GO

INSERT INTO dbo.PostureScoreRuleTimed (DimensionCode, AgeGroup, ScoreValue, MinSeconds, MaxSeconds, MinInclusive, MaxInclusive, ThresholdUnit, RuleText, VersionNo, IsActive) VALUES
(N'PE', N'3-4', 1, 10, NULL, 1, 0, N'秒', N'≥10秒', 1, 1),
(N'PE', N'3-4', 2, 7, 10, 1, 0, N'秒', N'≥7秒 且 <10秒', 1, 1),
(N'PE', N'3-4', 3, 4, 7, 1, 0, N'秒', N'≥4秒 且 <7秒', 1, 1),
(N'PE', N'3-4', 4, 2, 4, 1, 0, N'秒', N'≥2秒 且 <4秒', 1, 1),
(N'PE', N'3-4', 5, 0, 2, 1, 0, N'秒', N'<2秒', 1, 1),
(N'PE', N'5-6', 1, 20, NULL, 1, 0, N'秒', N'≥20秒', 1, 1),
(N'PE', N'5-6', 2, 15, 20, 1, 0, N'秒', N'≥15秒 且 <20秒', 1, 1),
(N'PE', N'5-6', 3, 10, 15, 1, 0, N'秒', N'≥10秒 且 <15秒', 1, 1),
(N'PE', N'5-6', 4, 5, 10, 1, 0, N'秒', N'≥5秒 且 <10秒', 1, 1),
(N'PE', N'5-6', 5, 0, 5, 1, 0, N'秒', N'<5秒', 1, 1),
(N'PE', N'6+', 1, 30, NULL, 1, 0, N'秒', N'≥30秒', 1, 1),
(N'PE', N'6+', 2, 20, 30, 1, 0, N'秒', N'≥20秒 且 <30秒', 1, 1),
(N'PE', N'6+', 3, 10, 20, 1, 0, N'秒', N'≥10秒 且 <20秒', 1, 1),
(N'PE', N'6+', 4, 5, 10, 1, 0, N'秒', N'≥5秒 且 <10秒', 1, 1),
(N'PE', N'6+', 5, 0, 5, 1, 0, N'秒', N'<5秒', 1, 1),
(N'SF', N'3-4', 1, 15, NULL, 1, 0, N'秒', N'≥15秒', 1, 1),
(N'SF', N'3-4', 2, 10, 15, 1, 0, N'秒', N'≥10秒 且 <15秒', 1, 1),
(N'SF', N'3-4', 3, 5, 10, 1, 0, N'秒', N'≥5秒 且 <10秒', 1, 1),
(N'SF', N'3-4', 4, 2, 5, 1, 0, N'秒', N'≥2秒 且 <5秒', 1, 1),
(N'SF', N'3-4', 5, 0, 2, 1, 0, N'秒', N'<2秒', 1, 1),
(N'SF', N'5-6', 1, 30, NULL, 1, 0, N'秒', N'≥30秒', 1, 1),
(N'SF', N'5-6', 2, 20, 30, 1, 0, N'秒', N'≥20秒 且 <30秒', 1, 1),
(N'SF', N'5-6', 3, 10, 20, 1, 0, N'秒', N'≥10秒 且 <20秒', 1, 1),
(N'SF', N'5-6', 4, 5, 10, 1, 0, N'秒', N'≥5秒 且 <10秒', 1, 1),
(N'SF', N'5-6', 5, 0, 5, 1, 0, N'秒', N'<5秒', 1, 1),
(N'SF', N'6+', 1, 60, NULL, 1, 0, N'秒', N'≥60秒', 1, 1),
(N'SF', N'6+', 2, 45, 60, 1, 0, N'秒', N'≥45秒 且 <60秒', 1, 1),
(N'SF', N'6+', 3, 20, 45, 1, 0, N'秒', N'≥20秒 且 <45秒', 1, 1),
(N'SF', N'6+', 4, 10, 20, 1, 0, N'秒', N'≥10秒 且 <20秒', 1, 1),
(N'SF', N'6+', 5, 0, 10, 1, 0, N'秒', N'<10秒', 1, 1),
(N'BRS_EO', N'3-4', 1, 5, NULL, 1, 0, N'秒', N'≥5秒', 1, 1),
(N'BRS_EO', N'3-4', 2, 3, 5, 1, 0, N'秒', N'≥3秒 且 <5秒', 1, 1),
(N'BRS_EO', N'3-4', 3, 2, 3, 1, 0, N'秒', N'≥2秒 且 <3秒', 1, 1),
(N'BRS_EO', N'3-4', 4, 1, 2, 1, 0, N'秒', N'≥1秒 且 <2秒', 1, 1),
(N'BRS_EO', N'3-4', 5, 0, 1, 1, 0, N'秒', N'<1秒', 1, 1),
(N'BRS_EO', N'5-6', 1, 12, NULL, 1, 0, N'秒', N'≥12秒', 1, 1),
(N'BRS_EO', N'5-6', 2, 8, 12, 1, 0, N'秒', N'≥8秒 且 <12秒', 1, 1),
(N'BRS_EO', N'5-6', 3, 5, 8, 1, 0, N'秒', N'≥5秒 且 <8秒', 1, 1),
(N'BRS_EO', N'5-6', 4, 2, 5, 1, 0, N'秒', N'≥2秒 且 <5秒', 1, 1),
(N'BRS_EO', N'5-6', 5, 0, 2, 1, 0, N'秒', N'<2秒', 1, 1),
(N'BRS_EO', N'6+', 1, 25, NULL, 1, 0, N'秒', N'≥25秒', 1, 1),
(N'BRS_EO', N'6+', 2, 15, 25, 1, 0, N'秒', N'≥15秒 且 <25秒', 1, 1),
(N'BRS_EO', N'6+', 3, 8, 15, 1, 0, N'秒', N'≥8秒 且 <15秒', 1, 1),
(N'BRS_EO', N'6+', 4, 3, 8, 1, 0, N'秒', N'≥3秒 且 <8秒', 1, 1),
(N'BRS_EO', N'6+', 5, 0, 3, 1, 0, N'秒', N'<3秒', 1, 1),
(N'BRS_EC', N'3-4', 1, 2, NULL, 1, 0, N'秒', N'≥2秒', 1, 1),
(N'BRS_EC', N'3-4', 2, 1.5, 2, 1, 0, N'秒', N'≥1.5秒 且 <2秒', 1, 1),
(N'BRS_EC', N'3-4', 3, 1, 1.5, 1, 0, N'秒', N'≥1秒 且 <1.5秒', 1, 1),
(N'BRS_EC', N'3-4', 4, 0.5, 1, 1, 0, N'秒', N'≥0.5秒 且 <1秒', 1, 1),
(N'BRS_EC', N'3-4', 5, 0, 0.5, 1, 0, N'秒', N'<0.5秒', 1, 1),
(N'BRS_EC', N'5-6', 1, 5, NULL, 1, 0, N'秒', N'≥5秒', 1, 1),
(N'BRS_EC', N'5-6', 2, 3, 5, 1, 0, N'秒', N'≥3秒 且 <5秒', 1, 1),
(N'BRS_EC', N'5-6', 3, 2, 3, 1, 0, N'秒', N'≥2秒 且 <3秒', 1, 1),
(N'BRS_EC', N'5-6', 4, 1, 2, 1, 0, N'秒', N'≥1秒 且 <2秒', 1, 1),
(N'BRS_EC', N'5-6', 5, 0, 1, 1, 0, N'秒', N'<1秒', 1, 1),
(N'BRS_EC', N'6+', 1, 10, NULL, 1, 0, N'秒', N'≥10秒', 1, 1),
(N'BRS_EC', N'6+', 2, 6, 10, 1, 0, N'秒', N'≥6秒 且 <10秒', 1, 1),
(N'BRS_EC', N'6+', 3, 3, 6, 1, 0, N'秒', N'≥3秒 且 <6秒', 1, 1),
(N'BRS_EC', N'6+', 4, 1, 3, 1, 0, N'秒', N'≥1秒 且 <3秒', 1, 1),
(N'BRS_EC', N'6+', 5, 0, 1, 1, 0, N'秒', N'<1秒', 1, 1),
(N'BRD', N'3-4', 1, 8, NULL, 1, 0, N'步', N'≥8步', 1, 1),
(N'BRD', N'3-4', 2, 6, 8, 1, 0, N'步', N'≥6步 且 <8步', 1, 1),
(N'BRD', N'3-4', 3, 4, 6, 1, 0, N'步', N'≥4步 且 <6步', 1, 1),
(N'BRD', N'3-4', 4, 2, 4, 1, 0, N'步', N'≥2步 且 <4步', 1, 1),
(N'BRD', N'3-4', 5, 0, 2, 1, 0, N'步', N'<2步', 1, 1),
(N'BRD', N'5-6', 1, 12, NULL, 1, 0, N'步', N'≥12步', 1, 1),
(N'BRD', N'5-6', 2, 9, 12, 1, 0, N'步', N'≥9步 且 <12步', 1, 1),
(N'BRD', N'5-6', 3, 6, 9, 1, 0, N'步', N'≥6步 且 <9步', 1, 1),
(N'BRD', N'5-6', 4, 3, 6, 1, 0, N'步', N'≥3步 且 <6步', 1, 1),
(N'BRD', N'5-6', 5, 0, 3, 1, 0, N'步', N'<3步', 1, 1),
(N'BRD', N'6+', 1, 15, NULL, 1, 0, N'步', N'≥15步', 1, 1),
(N'BRD', N'6+', 2, 12, 15, 1, 0, N'步', N'≥12步 且 <15步', 1, 1),
(N'BRD', N'6+', 3, 8, 12, 1, 0, N'步', N'≥8步 且 <12步', 1, 1),
(N'BRD', N'6+', 4, 4, 8, 1, 0, N'步', N'≥4步 且 <8步', 1, 1),
(N'BRD', N'6+', 5, 0, 4, 1, 0, N'步', N'<4步', 1, 1);
GO

INSERT INTO dbo.PostureIepTriggerTemplate (TriggerKey, IepText, IsRequired, VersionNo, IsActive) VALUES
(N'STR_PE_LEVEL1', N'俯卧位伸展出现一级代偿时，IEP 加入俯卧伸展耐力目标。', 0, 1, 1),
(N'ST_BALANCE_ACHIEVE_LEVEL2_3', N'平衡获得达到二至三级时，IEP 加入静态与动态平衡分级目标。', 1, 1, 1),
(N'SS_CONTROL_LEVEL1', N'姿势控制出现一级问题时，IEP 加入近端稳定训练目标。', 0, 1, 1);
GO

INSERT INTO dbo.DyspraxiaDimensionTemplate (DimensionCode, DimensionName, SortOrder, VersionNo, IsActive) VALUES
(N'M1', N'动作构思', 1, 1, 1),
(N'M2', N'动作计划', 2, 1, 1),
(N'M3', N'执行', 3, 1, 1),
(N'M4', N'躯体运用', 4, 1, 1),
(N'M5', N'前庭-本体觉关联', 5, 1, 1);
GO

INSERT INTO dbo.DyspraxiaEvalMethodTemplate (DimensionCode, AgeGroup, EvalMethod, VersionNo, IsActive) VALUES
(N'M1', N'3-4', N'提供一组新器材，观察儿童自发想出的玩法数量与变化。3-4岁：简化任务，可示范一次。', 1, 1),
(N'M1', N'5-6', N'提供一组新器材，观察儿童自发想出的玩法数量与变化。5-6岁：标准任务，不做示范。', 1, 1),
(N'M1', N'7+', N'提供一组新器材，观察儿童自发想出的玩法数量与变化。7岁及以上：增加步骤或速度要求。', 1, 1),
(N'M2', N'3-4', N'给出三步以上的障碍路线任务，观察步骤顺序与衔接。3-4岁：简化任务，可示范一次。', 1, 1),
(N'M2', N'5-6', N'给出三步以上的障碍路线任务，观察步骤顺序与衔接。5-6岁：标准任务，不做示范。', 1, 1),
(N'M2', N'7+', N'给出三步以上的障碍路线任务，观察步骤顺序与衔接。7岁及以上：增加步骤或速度要求。', 1, 1),
(N'M3', N'3-4', N'完成抛接球、踢球等任务，观察时机、力量与协调。3-4岁：简化任务，可示范一次。', 1, 1),
(N'M3', N'5-6', N'完成抛接球、踢球等任务，观察时机、力量与协调。5-6岁：标准任务，不做示范。', 1, 1),
(N'M3', N'7+', N'完成抛接球、踢球等任务，观察时机、力量与协调。7岁及以上：增加步骤或速度要求。', 1, 1),
(N'M4', N'3-4', N'闭眼触点定位与模仿评估者的身体姿势。3-4岁：简化任务，可示范一次。', 1, 1),
(N'M4', N'5-6', N'闭眼触点定位与模仿评估者的身体姿势。5-6岁：标准任务，不做示范。', 1, 1),
(N'M4', N'7+', N'闭眼触点定位与模仿评估者的身体姿势。7岁及以上：增加步骤或速度要求。', 1, 1),
(N'M5', N'3-4', N'双侧交替跳、拍手节奏等连续动作任务。3-4岁：简化任务，可示范一次。', 1, 1),
(N'M5', N'5-6', N'双侧交替跳、拍手节奏等连续动作任务。5-6岁：标准任务，不做示范。', 1, 1),
(N'M5', N'7+', N'双侧交替跳、拍手节奏等连续动作任务。7岁及以上：增加步骤或速度要求。', 1, 1);
GO

INSERT INTO dbo.DyspraxiaScoreRuleTemplate (DimensionCode, AgeGroup, ScoreValue, RuleText, VersionNo, IsActive) VALUES
(N'M1', N'3-4', 1, N'能主动产生并扩展玩法，动作想法发起能力符合年龄预期。', 1, 1),
(N'M1', N'3-4', 3, N'玩法较单一，常需提示后才能扩展。', 1, 1),
(N'M1', N'3-4', 5, N'难形成有效玩法，提示后仍难启动。', 1, 1),
(N'M1', N'5-6', 1, N'能主动产生并扩展玩法，动作想法发起能力符合年龄预期。', 1, 1),
(N'M1', N'5-6', 3, N'玩法较单一，常需提示后才能扩展。', 1, 1),
(N'M1', N'5-6', 5, N'难形成有效玩法，提示后仍难启动。', 1, 1),
(N'M1', N'7+', 1, N'能主动产生并扩展玩法，动作想法发起能力符合年龄预期。', 1, 1),
(N'M1', N'7+', 3, N'玩法较单一，常需提示后才能扩展。', 1, 1),
(N'M1', N'7+', 5, N'难形成有效玩法，提示后仍难启动。', 1, 1),
(N'M2', N'3-4', 1, N'多步骤任务顺序清晰，能自我修正。', 1, 1),
(N'M2', N'3-4', 3, N'可完成任务但常见停顿或错序。', 1, 1),
(N'M2', N'3-4', 5, N'频繁漏步或中断，难以维持任务目标。', 1, 1),
(N'M2', N'5-6', 1, N'多步骤任务顺序清晰，能自我修正。', 1, 1),
(N'M2', N'5-6', 3, N'可完成任务但常见停顿或错序。', 1, 1),
(N'M2', N'5-6', 5, N'频繁漏步或中断，难以维持任务目标。', 1, 1),
(N'M2', N'7+', 1, N'多步骤任务顺序清晰，能自我修正。', 1, 1),
(N'M2', N'7+', 3, N'可完成任务但常见停顿或错序。', 1, 1),
(N'M2', N'7+', 5, N'频繁漏步或中断，难以维持任务目标。', 1, 1),
(N'M3', N'3-4', 1, N'时机、力量与协调控制较稳定。', 1, 1),
(N'M3', N'3-4', 3, N'复杂情境下命中率和衔接下降。', 1, 1),
(N'M3', N'3-4', 5, N'基础任务失败率高，动作控制明显受限。', 1, 1),
(N'M3', N'5-6', 1, N'时机、力量与协调控制较稳定。', 1, 1),
(N'M3', N'5-6', 3, N'复杂情境下命中率和衔接下降。', 1, 1),
(N'M3', N'5-6', 5, N'基础任务失败率高，动作控制明显受限。', 1, 1),
(N'M3', N'7+', 1, N'时机、力量与协调控制较稳定。', 1, 1),
(N'M3', N'7+', 3, N'复杂情境下命中率和衔接下降。', 1, 1),
(N'M3', N'7+', 5, N'基础任务失败率高，动作控制明显受限。', 1, 1),
(N'M4', N'3-4', 1, N'触觉定位与仿位表现稳定。', 1, 1),
(N'M4', N'3-4', 3, N'存在左右混淆或角度偏差。', 1, 1),
(N'M4', N'3-4', 5, N'触觉定位与仿位持续困难。', 1, 1),
(N'M4', N'5-6', 1, N'触觉定位与仿位表现稳定。', 1, 1),
(N'M4', N'5-6', 3, N'存在左右混淆或角度偏差。', 1, 1),
(N'M4', N'5-6', 5, N'触觉定位与仿位持续困难。', 1, 1),
(N'M4', N'7+', 1, N'触觉定位与仿位表现稳定。', 1, 1),
(N'M4', N'7+', 3, N'存在左右混淆或角度偏差。', 1, 1),
(N'M4', N'7+', 5, N'触觉定位与仿位持续困难。', 1, 1),
(N'M5', N'3-4', 1, N'双侧协调与节奏维持良好。', 1, 1),
(N'M5', N'3-4', 3, N'可完成任务但节奏易断裂。', 1, 1),
(N'M5', N'3-4', 5, N'难以维持连续节奏与交叉序列。', 1, 1),
(N'M5', N'5-6', 1, N'双侧协调与节奏维持良好。', 1, 1),
(N'M5', N'5-6', 3, N'可完成任务但节奏易断裂。', 1, 1),
(N'M5', N'5-6', 5, N'难以维持连续节奏与交叉序列。', 1, 1),
(N'M5', N'7+', 1, N'双侧协调与节奏维持良好。', 1, 1),
(N'M5', N'7+', 3, N'可完成任务但节奏易断裂。', 1, 1),
(N'M5', N'7+', 5, N'难以维持连续节奏与交叉序列。', 1, 1);
GO
